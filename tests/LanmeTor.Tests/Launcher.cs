using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeTor.Tests;

// Runs the launcher's window as Program does, on its own message loop, until it closes or `done` holds;
// message boxes are read and dismissed as a user would.
internal static class Launcher {
    public static List<string> Run(Func<Form1, bool> done, int seconds = 30) {
        var messages = new List<string>();
        var thread = new Thread(() => {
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
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(seconds * 1000), "the launcher did not close");
        return messages;
    }
}
