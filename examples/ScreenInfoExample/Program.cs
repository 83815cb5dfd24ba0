using System;
using System.Threading;
using System.Windows;
using TELNELIN.UI.ElementState.Core.Common;

namespace ScreenInfoExample
{
    // Prints what both ScreenInfo copies report and runs a few actions through a TaskStack.
    internal static class Program
    {
        private static void Main()
        {
            foreach (var screen in TELNELIN.UI.Extensions.ScreenInfo.ScreenList)
                Console.WriteLine($"TELNELIN.UI.Extensions: {screen.Width}x{screen.Height} at {screen.Left},{screen.Top} primary={screen.IsPrimary}");
            foreach (var screen in WPFExtensions.ScreenInfo.ScreenList)
                Console.WriteLine($"WPFExtensions: {screen.Width}x{screen.Height} at {screen.Left},{screen.Top} primary={screen.IsPrimary}");
            Console.WriteLine($"Monitor at 0,0: {TELNELIN.UI.Extensions.ScreenInfo.FromPoint(new Point(0, 0)).Width} wide; heights shared: {WPFExtensions.ScreenInfo.IsHeightShared()}");

            var stack = new TaskStack { Verbose = false };
            var gate = new ManualResetEventSlim();
            stack.AddAction(() => { gate.Wait(); Console.WriteLine("TaskStack: first action"); });
            for (int i = 1; i <= 3; i++)
            {
                int number = i;
                stack.AddAction(() => Console.WriteLine($"TaskStack: queued action {number}"));
            }
            gate.Set();
            SpinWait.SpinUntil(() => !stack.PendingActions && !stack.RunningAction, 5000);
            Thread.Sleep(100);
        }
    }
}
