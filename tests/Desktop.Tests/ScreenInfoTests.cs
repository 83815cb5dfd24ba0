using System.Windows;
using Xunit;

namespace Desktop.Tests
{
    // Needs the two-screen Xvfb of the README: 1024x768 (primary) and 800x600, both at 0,0.
    public class ScreenInfoTests
    {
        [Fact]
        public void TelnelinScreenInfoReportsBothMonitors()
        {
            var screens = TELNELIN.UI.Extensions.ScreenInfo.ScreenList;
            Assert.Equal(2, screens.Count);
            Assert.Single(screens, s => s.IsPrimary && s.Width == 1024 && s.Height == 768);
            Assert.Single(screens, s => !s.IsPrimary && s.Width == 800 && s.Height == 600);
            var screen = TELNELIN.UI.Extensions.ScreenInfo.FromPoint(new Point(10.4, 10.6));
            Assert.True(screen.IsPrimary);
            Assert.Equal(1024, screen.Width);
            Assert.False(TELNELIN.UI.Extensions.ScreenInfo.IsHeightShared());
        }

        [Fact]
        public void WpfExtensionsScreenInfoReportsBothMonitors()
        {
            var screens = WPFExtensions.ScreenInfo.ScreenList;
            Assert.Equal(2, screens.Count);
            Assert.Single(screens, s => s.IsPrimary && s.Width == 1024 && s.Height == 768);
            Assert.Single(screens, s => !s.IsPrimary && s.Width == 800 && s.Height == 600);
            var screen = WPFExtensions.ScreenInfo.FromPoint(new Point(10.4, 10.6));
            Assert.True(screen.IsPrimary);
            Assert.Equal(768, screen.Height);
            Assert.False(WPFExtensions.ScreenInfo.IsHeightShared());
        }
    }
}
