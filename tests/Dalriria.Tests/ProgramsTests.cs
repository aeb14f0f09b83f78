/*
 * Runs the built Launcher and Updater executables from a fresh temporary folder, the way a user
 * would start them, and checks what each one did to the files beside it. In the launcher test,
 * Dalriria.exe is a shell script that records the arguments it was given. In the updater test, the
 * folder is seeded with old app files and an update folder of new ones.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>The console programs that run here, started as a user starts them.</summary>
    public class ProgramsTests
    {
        [Fact]
        public void Launcher_StartsDalririaBesideItWithTheArguments()
        {
            var dir = TestFolders.Make();
            File.Copy(TestFolders.Built("Dalriria.Launcher.exe"), Path.Combine(dir, "Dalriria.Launcher.exe"));
            // A script stands in for the app: it writes the arguments it was started with, one a line.
            var fake = Path.Combine(dir, "Dalriria.exe");
            // The script writes each argument on its own line into args.txt next to itself, so the
            // split and the quote removal can be checked exactly.
            File.WriteAllText(fake, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
            TestFolders.MakeExecutable(fake);

            // The quoted path that contains a space must reach the app as one argument, without
            // its quotes.
            TestFolders.Run(Path.Combine(dir, "Dalriria.Launcher.exe"), "/minimized [upload]a.png \"my shots/b c.png\"", dir);

            var args = Path.Combine(dir, "args.txt");
            // The launcher can return before the app has written anything, so the test polls until
            // args.txt has content.
            TestFolders.WaitFor(() => File.Exists(args) && File.ReadAllText(args).Length > 0);
            Assert.Equal(new[] { "/minimized", "[upload]a.png", "my shots/b c.png" }, File.ReadAllLines(args));
        }

        [Fact]
        public void Updater_CopiesUpdateFilesOverTheAppButNotItself()
        {
            var dir = TestFolders.Make();
            var update = Directory.CreateDirectory(Path.Combine(dir, "update")).FullName;
            File.Copy(TestFolders.Built("Dalriria.Updater.exe"), Path.Combine(dir, "Dalriria.Updater.exe"));
            File.WriteAllText(Path.Combine(dir, "Dalriria.exe"), "old app");
            File.WriteAllText(Path.Combine(dir, "Dalriria.Core.dll"), "old core");
            File.WriteAllText(Path.Combine(update, "Dalriria.exe"), "new app");
            File.WriteAllText(Path.Combine(update, "Dalriria.Core.dll"), "new core");
            File.WriteAllText(Path.Combine(update, "Dalriria.Updater.exe"), "new updater");

            // "False" is the only argument the updater is given here.
            TestFolders.Run(Path.Combine(dir, "Dalriria.Updater.exe"), "False", dir);

            Assert.Equal("new app", File.ReadAllText(Path.Combine(dir, "Dalriria.exe")));
            Assert.Equal("new core", File.ReadAllText(Path.Combine(dir, "Dalriria.Core.dll")));
            // Copied files leave the update folder. The updater's own file stays there and is not
            // copied over the running updater.
            Assert.False(File.Exists(Path.Combine(update, "Dalriria.exe")));
            Assert.True(File.Exists(Path.Combine(update, "Dalriria.Updater.exe")));
            Assert.NotEqual("new updater", File.ReadAllText(Path.Combine(dir, "Dalriria.Updater.exe")));
        }
    }
}
