using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeTor.Tests;

// Runs the launcher's window as Program does, on a message loop, until it closes or `done` holds; message
// boxes are read and dismissed as a user would. All windows run on one UI thread, as Mono's WinForms
// synchronization context stays with the first thread that had one.
internal static class Launcher {
    private static readonly BlockingCollection<Action> Windows = new();

    static Launcher() {
        var thread = new Thread(() => {
            foreach (var window in Windows.GetConsumingEnumerable())
                window();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static List<string> Run(Func<Form1, bool> done, int seconds = 30) {
        var messages = new List<string>();
        var closed = new ManualResetEventSlim();
        Windows.Add(() => {
            var form = new Form1();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) => {
                foreach (Form open in Application.OpenForms)
                    if (open.GetType().Name == "MessageBoxForm") {
                        messages.Add((string)open.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(open));
                        open.Close();
                        return;
                    }
                if (done(form))
                    form.Close();
            };
            timer.Start();
            Application.Run(form);
            timer.Dispose();
            closed.Set();
        });
        Assert.True(closed.Wait(seconds * 1000), "the launcher did not close");
        return messages;
    }
}
