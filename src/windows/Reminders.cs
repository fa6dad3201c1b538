/*
 * Saves subscription-expiry reminder data for the current Windows user and shows it later as a
 * tray balloon. Configure writes the arguments through Wire to a file under local app data and
 * uses the Task Scheduler COM service to register timed tasks that rerun this executable with
 * --reminder-3 or --reminder-1. Show reads that file back and only notifies while the expiry is
 * still ahead. Forget removes the file and the tasks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

static class Reminders {
    static readonly string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "pelneRia", "reminder.json");

    internal static void Forget() {
        File.Delete(file);
        // A null expiry fails parsing in Configure, which deletes the file and both tasks; COM and
        // access errors are ignored because the file is already gone.
        try { Configure(new Dictionary<string, object> { { "expiry", null } }); }
        catch (COMException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static void Configure(Dictionary<string, object> args) {
        string user = WindowsIdentity.GetCurrent().User.Value;

        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
        service.Connect();
        dynamic folder = service.GetFolder("\\");

        DateTimeOffset expiry;
        // The `as string` cast turns a non-string expiry into null, so parsing fails. Times
        // without an offset are read as UTC.
        bool hasExpiry = DateTimeOffset.TryParse(args["expiry"] as string, CultureInfo.InvariantCulture,
                                                 DateTimeStyles.AssumeUniversal, out expiry);
        if (hasExpiry) File.WriteAllText(file, Wire.Encode(args));
        else File.Delete(file);

        foreach (int days in new[] { 3, 1 }) {
            string name = "pelneRia-" + user + "-expiry-" + days;
            // For an expiry of 10 June, the tasks fire on 7 June and 9 June.
            DateTimeOffset fire = hasExpiry ? expiry.AddDays(-days) : DateTimeOffset.MinValue;
            // When there is no expiry, or the fire time has passed, the task is deleted instead of
            // registered.
            if (!hasExpiry || fire <= DateTimeOffset.Now) {
                // A task that is already missing is ignored. Any other COM error is rethrown.
                try { folder.DeleteTask(name, 0); } catch (System.IO.FileNotFoundException) { } catch (COMException unlisted) { if (unlisted.HResult != unchecked((int)0x80070002)) throw; }
                continue;
            }
            dynamic definition = service.NewTask(0);
            definition.RegistrationInfo.Description = "pelneRia subscription reminder";
            definition.Principal.UserId = user;
            definition.Principal.LogonType = 3;
            definition.Principal.RunLevel = 0;
            definition.Settings.DisallowStartIfOnBatteries = false;
            definition.Settings.StopIfGoingOnBatteries = false;
            definition.Settings.StartWhenAvailable = true;
            definition.Settings.ExecutionTimeLimit = "PT1M";
            dynamic trigger = definition.Triggers.Create(1);
            trigger.StartBoundary = fire.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            // The end boundary keeps a late start from StartWhenAvailable from running after
            // expiry.
            trigger.EndBoundary = expiry.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            dynamic action = definition.Actions.Create(0);
            action.Path = Application.ExecutablePath;
            action.Arguments = "--reminder-" + days;
            // Flag 6 creates or updates the task, so reconfiguring replaces the task with the same
            // name.
            folder.RegisterTaskDefinition(name, definition, 6, user, null, 3);
        }
    }

    internal static void Show(int days) {
        if (!File.Exists(file)) return;
        Dictionary<string, object> args = Wire.Decode(File.ReadAllText(file));
        DateTimeOffset expiry;
        if (!DateTimeOffset.TryParse((string)args["expiry"], out expiry) || expiry <= DateTimeOffset.Now) return;

        using (NotifyIcon icon = new NotifyIcon()) {
            icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            icon.Visible = true;
            icon.Text = "pelneRia";
            icon.BalloonTipClicked += delegate {
                System.Diagnostics.Process.Start(Application.ExecutablePath);
                Application.ExitThread();
            };
            // The 15-second timer ends the message loop after the 12-second balloon, even if the
            // balloon is ignored.
            using (System.Windows.Forms.Timer dismiss = new System.Windows.Forms.Timer { Interval = 15000 }) {
                dismiss.Tick += delegate { Application.ExitThread(); };
                dismiss.Start();
                icon.ShowBalloonTip(12000, (string)args["title"], (string)args[days == 1 ? "one" : "three"], ToolTipIcon.Info);
                // With no form, this blocks until the click handler or the timer calls ExitThread.
                Application.Run();
                icon.Visible = false;
            }
        }
    }
}
