/*
 * Turns Windows Forms monitor data into snapshots of each screen's bounds and primary flag for WPF
 * callers. The first read of ScreenList builds the list and keeps it in a static cache, so later
 * monitor changes do not show up in that list. ScreenCount reads the live count on every call.
 * FromPoint finds the screen under a WPF point, and IsHeightShared compares the cached heights.
 */
namespace TELNELIN.UI.Extensions {
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using Sys = System.Windows.Forms;
    using SysDraw = System.Drawing;

    public class ScreenInfo {
        /// <summary>
        /// Null until ScreenList is first read, and nothing resets it.
        /// </summary>
        private static IList<ScreenInfo> ScreenListField;

        public Int32 Left { get; private set; }
        public Int32 Top { get; private set; }
        public Int32 Height { get; private set; }
        public Int32 Width { get; private set; }
        public Boolean IsPrimary { get; private set; }

        public static IList<ScreenInfo> ScreenList {
            get {
                if (ScreenInfo.ScreenListField == null) {
                    ScreenInfo.ScreenListField = ScreenInfo.Screens();
                }

                return ScreenInfo.ScreenListField;
            }
        }

        public static Int32 ScreenCount {
            get { return Sys.Screen.AllScreens.Length; }
        }

        /// <summary>
        /// A null screen leaves every property at zero or false.
        /// </summary>
        private ScreenInfo(Sys.Screen screen) {
            if (screen != null) {
                Left = screen.Bounds.Left;
                Top = screen.Bounds.Top;
                Height = screen.Bounds.Height;
                Width = screen.Bounds.Width;
                IsPrimary = screen.Primary;
            }
        }

        public static ScreenInfo FromPoint(Point point) {
            Sys.Screen screen =
                Sys.Screen.FromPoint(new SysDraw.Point {X = Convert.ToInt32(point.X), Y = Convert.ToInt32(point.Y)});
            return new ScreenInfo(screen);
        }

        private static IList<ScreenInfo> Screens() {
            Int32 screenCount = ScreenInfo.ScreenCount;
            IList<ScreenInfo> screenList = new List<ScreenInfo>();

            for (Int32 index = 0; index < screenCount; index++) {
                screenList.Add(new ScreenInfo(Sys.Screen.AllScreens[index]));
            }

            return screenList;
        }

        public static Boolean IsHeightShared() {
            // One screen returns true without reading the list.
            if (ScreenInfo.ScreenCount > 1) {
                Int32 refHeight = ScreenInfo.ScreenList[0].Height;

                foreach (ScreenInfo screenInfo in ScreenInfo.ScreenList) {
                    // Heights 1080, 1080, 1200 return false on the third screen.
                    if (refHeight != screenInfo.Height) {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
