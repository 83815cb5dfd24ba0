/*
 * Checks TaskStack and the dependency property changed event from the common element-state code.
 * TaskStack runs actions inline when ExecuteTasked is off, and otherwise off the calling thread.
 * Actions added while one runs are queued. When Verbose is off, all queued actions run newest
 * first; when it is on, only the newest runs. The event can call a new subscriber at once, and
 * Update calls every subscriber.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TELNELIN.UI.ElementState.Core.Common;
using Xunit;

namespace Desktop.Tests
{
    public class TaskStackTests
    {
        [Fact]
        public void ActionRunsInlineWhenNotTasked()
        {
            var stack = new TaskStack { ExecuteTasked = false };
            int thread = -1;
            stack.AddAction(() => thread = Thread.CurrentThread.ManagedThreadId);
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread);
            // Nothing is left pending after an inline action.
            Assert.False(stack.PendingActions);
            // A throwing action does not keep the stack busy.
            Assert.Throws<InvalidOperationException>(() => stack.AddAction(() => throw new InvalidOperationException()));
            stack.AddAction(() => thread = 0);
            Assert.Equal(0, thread);
        }

        /// <summary>
        /// With Verbose true only the last queued action, c, runs; with false all queued actions
        /// run newest first: c, then b, then a.
        /// </summary>
        [Theory]
        [InlineData(true, "first,c")]
        [InlineData(false, "first,c,b,a")]
        public void PendingActionsRunAfterTheCurrentOne(bool verbose, string expected)
        {
            var stack = new TaskStack { Verbose = verbose };
            var gate = new ManualResetEventSlim();
            var ran = new List<string>();
            // The gate keeps the first action running so that the next three are queued behind it.
            stack.AddAction(() => { gate.Wait(); lock (ran) ran.Add("first"); });
            Assert.True(stack.RunningAction);
            foreach (var name in new[] { "a", "b", "c" })
                stack.AddAction(() => { lock (ran) ran.Add(name); });
            gate.Set();
            int count = expected.Split(',').Length;
            Assert.True(SpinWait.SpinUntil(() => { lock (ran) return ran.Count >= count; }, 5000));
            // The extra wait lets any unexpected queued action run before the order is compared.
            Thread.Sleep(200);
            Assert.False(stack.PendingActions);
            Assert.Equal(expected, string.Join(",", ran));
        }
    }

    public class DependencyPropertyChangedEventTests
    {
        [Fact]
        public void InitialUpdateCallsNewSubscriberAndUpdateReachesAll()
        {
            var sender = new object();
            // With InitialUpdate on, subscribing calls the new handler at once, passing the
            // sender.
            var changed = new DependencyPropertyChangedEvent(sender) { InitialUpdate = true };
            var calls = new List<string>();
            changed.ValueChanged += (s, e) => calls.Add("one:" + (s == sender));
            Assert.Equal(new[] { "one:True" }, calls);
            changed.InitialUpdate = false;
            changed.ValueChanged += (s, e) => calls.Add("two");
            changed.Update(sender, EventArgs.Empty);
            // Update calls the first handler a second time and the new handler once.
            Assert.Equal(new[] { "one:True", "one:True", "two" }, calls);
        }

        [Fact]
        public void PercentageTakesPercentOfValue()
        {
            // 25 percent of 200 is 50.
            Assert.Equal(50.0, 200.0.Percentage(25));
        }
    }
}
