/*
 * Turns Windows Forms screen data into snapshots of each display's bounds and primary flag. It
 * offers a cached list of all screens, the screen under a WPF point, and a check that all displays
 * share one height. The list is built on first access and reused afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Point = System.Windows.Point;

namespace WPFExtensions
{
    public class ScreenInfo
    {
        /// <summary>
        /// Filled by the first ScreenList read and never rebuilt afterwards.
        /// </summary>
        private static IList<ScreenInfo> ScreenListField;

        public int Left { get; private set; }

        public int Top { get; private set; }

        public int Height { get; private set; }

        public int Width { get; private set; }

        public bool IsPrimary { get; private set; }

        public static IList<ScreenInfo> ScreenList
        {
            get { return ScreenListField ?? (ScreenListField = Screens()); }
        }

        public static int ScreenCount
        {
            get { return Screen.AllScreens.Length; }
        }

        /// <summary>
        /// A null screen leaves every bound at zero and IsPrimary false.
        /// </summary>
        private ScreenInfo(Screen screen)
        {
            if (screen != null)
            {
                Left = screen.Bounds.Left;
                Top = screen.Bounds.Top;
                Height = screen.Bounds.Height;
                Width = screen.Bounds.Width;
                IsPrimary = screen.Primary;
            }
        }

        public static ScreenInfo FromPoint(Point point)
        {
            // Convert.ToInt32 rounds half to even, so 10.5 becomes 10 and 11.5 becomes 12.
            return new ScreenInfo(Screen.FromPoint(new System.Drawing.Point()
            {
                X = Convert.ToInt32(point.X), Y = Convert.ToInt32(point.Y)
            }));
        }

        private static IList<ScreenInfo> Screens()
        {
            int screenCount = Screen.AllScreens.Length;
            IList<ScreenInfo> screens = new List<ScreenInfo>();

            for (int i = 0; i < screenCount; i++)
                screens.Add(new ScreenInfo(Screen.AllScreens[i]));

            return screens;
        }

        /// <summary>
        /// True for zero or one screen; otherwise each cached height is compared with the first, so
        /// heights 1080 and 1200 give false.
        /// </summary>
        public static bool IsHeightShared()
        {
            if (Screen.AllScreens.Length > 1)
            {
                int screenHeight = ScreenList[0].Height;

                foreach (ScreenInfo screen in ScreenList)
                {
                    if (screenHeight != screen.Height)
                        return false;
                }
            }

            return true;
        }
    }
}
