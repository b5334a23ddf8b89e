/*
 * Plain data for one banner slide: its text, image, a start-to-end tint colour pair and the game
 * id it targets.
 */
using System.Windows.Media;

namespace NorleRio {

    public class BannerSlide {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Tag { get; set; }
        public ImageSource Image { get; set; }
        public Color TintStart { get; set; }
        public Color TintEnd { get; set; }
        public string TargetGameId { get; set; }
    }
}
