/*
 * Checks that SetLanguage accepts "EN" and reports "en", that T gives English text, falls back to
 * Chinese for keys without English text or for an unknown language, and returns the key itself
 * when no text exists.
 */
using Xunit;

namespace NorleRio.Tests
{
    public class AppLangTests
    {
        [Fact]
        public void TextFollowsTheLanguageAndFallsBackToChineseThenTheKey()
        {
            try
            {
                AppLang.SetLanguage("EN");
                Assert.Equal("en", AppLang.Current);
                Assert.Equal("My Games", AppLang.T("nav_my_games"));
                Assert.Equal("游客", AppLang.T("anon_name"));
                Assert.Equal("no_such_key", AppLang.T("no_such_key"));
                Assert.Contains("难度评分 75", AppLang.TF("ugc_submitted", 75));
                AppLang.SetLanguage("xx");
                Assert.Equal("我的游戏", AppLang.T("nav_my_games"));
            }
            finally
            {
                // The language is static state, so it is reset in finally even when an assertion
                // throws, keeping later tests on Chinese.
                AppLang.SetLanguage("zh-CN");
            }
        }
    }
}
