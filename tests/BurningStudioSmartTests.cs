/*
 * Tests BurningStudioSmart against a native side where each drive is a folder listed in
 * BSSMART_DRIVES. Each test gets a fresh temporary root holding two drive folders, a path that
 * does not exist between them in the list, and a source file; Dispose deletes the whole root.
 * Tests queue files and folders, pick a drive by its URI, then run Work or step through it, and
 * check the results, states, state info and the files that appear in the drive folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using Burner = BurningStudioSmart.BurningStudioSmart;

// The tests share the process's environment, which these tests change for the native side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The jobs of BurningStudioSmart on stubs/bssmart.c, where a drive is a folder named in
    /// BSSMART_DRIVES.
    /// </summary>
    public class BurningStudioSmartTests : IDisposable
    {
        /// <summary>
        /// Sets a variable that native getenv sees, which Environment.SetEnvironmentVariable does not.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// xUnit makes a new instance for every test, so every test gets its own root and drive
        /// folders.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly string driveA, driveB, source;

        public BurningStudioSmartTests()
        {
            driveA = Directory.CreateDirectory(Path.Combine(root, "driveA")).FullName;
            driveB = Directory.CreateDirectory(Path.Combine(root, "driveB")).FullName;
            // The middle path is never created, so DrivesAreTheExistingDriveFolders expects only
            // driveA and driveB; overwrite 1 replaces the value left by the previous test, whose
            // folders are already deleted.
            setenv("BSSMART_DRIVES", driveA + ":" + Path.Combine(root, "missing") + ":" + driveB, 1);
            source = Path.Combine(root, "source.txt");
            // "first" is 5 bytes, which matches the size of 5 that the tests pass to AddFile for
            // this source.
            File.WriteAllText(source, "first");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void FilesAndFoldersAreListedAndRemoved()
        {
            using (var burner = new Burner())
            {
                Assert.True(burner.AddFile("docs/a.txt", 5, source));
                Assert.True(burner.AddFolder("docs"));
                // An empty path is rejected for files and folders alike, so the counts below stay
                // at one each.
                Assert.False(burner.AddFile("", 5, source));
                Assert.False(burner.AddFolder(""));
                Assert.Equal(1, burner.GetFileCount());
                Assert.Equal("docs/a.txt", burner.GetFile(0));
                Assert.Equal(1, burner.GetFolderCount());
                Assert.Equal("docs", burner.GetFolder(0));

                // One call clears both the file list and the folder list.
                burner.RemoveFilesAndFolders();
                Assert.Equal(0, burner.GetFileCount());
                Assert.Equal(0, burner.GetFolderCount());
            }
        }

        [Fact]
        public void DrivesAreTheExistingDriveFolders()
        {
            using (var burner = new Burner())
            {
                // Three paths are listed but only two exist, and they keep their list order:
                // driveA at index 0, driveB at index 1.
                Assert.Equal(2, burner.Drives.Count);
                Assert.Equal("driveA", burner.Drives[0].Name);
                Assert.Equal("file://" + driveA, burner.Drives[0].URI);
                // ToString gives the drive name followed by its full path in parentheses.
                Assert.Equal("driveB (" + driveB + ")", burner.Drives[1].ToString());
            }
        }

        [Fact]
        public void WorkBurnsFilesAndFoldersToTheChosenDrive()
        {
            string second = Path.Combine(root, "second.txt");
            // "zweite Datei" is 12 ASCII characters, so 12 bytes, which matches the size given for
            // docs/b.txt below.
            File.WriteAllText(second, "zweite Datei");
            using (var burner = new Burner())
            {
                burner.AddFile("a.txt", 5, source);
                burner.AddFile("docs/b.txt", 12, second);
                burner.AddFolder("empty");
                // Drives[1] is driveB, so everything must land there and not in driveA.
                burner.SetCurrentDriveURI(burner.Drives[1].URI);

                Assert.Equal(Burner.Result.OK, burner.Work());
                Assert.Equal(Burner.State.Done, burner.GetState());
                Assert.Equal("first", File.ReadAllText(Path.Combine(driveB, "a.txt")));
                // The "docs/" prefix of the queued path becomes a real subfolder on the drive.
                Assert.Equal("zweite Datei", File.ReadAllText(Path.Combine(driveB, "docs", "b.txt")));
                Assert.True(Directory.Exists(Path.Combine(driveB, "empty")));
                Burner.StateInfo info = burner.GetStateInfo();
                Assert.Equal(100, info.nPercent);
                Assert.Equal((int)Burner.Disc.DVD, info.nDiscInDrive);
                Assert.Equal((int)Burner.ProgressType.Write, info.nProgressType);
                Assert.True(info.nDiscCapacity > 0);
            }
        }

        [Fact]
        public void WorkStopsAtTheFirstFailingCheck()
        {
            using (var burner = new Burner())
            {
                // The checks run in a fixed order (files, then drive, then an empty disc), and the
                // state stops at the step that failed.
                Assert.Equal(Burner.Result.NoFilesOrFolders, burner.Work());
                Assert.Equal(Burner.State.WaitFilesFolders, burner.GetState());

                burner.AddFile("a.txt", 5, source);
                Assert.Equal(Burner.Result.NoDrive, burner.Work());
                Assert.Equal(Burner.State.SelectDrive, burner.GetState());

                // One leftover file makes driveA count as a disc that is not empty.
                File.WriteAllText(Path.Combine(driveA, "old.txt"), "old");
                burner.SetCurrentDriveURI("file://" + driveA);
                Assert.Equal(Burner.Result.DiscNotEmpty, burner.WorkNextStep());
                // nStatus in the state info holds the same code that the failed step returned.
                Assert.Equal((int)Burner.Result.DiscNotEmpty, burner.GetStateInfo().nStatus);
            }
        }

        [Fact]
        public void WorkPrevStepGoesBackAndWorkAbortStepAborts()
        {
            using (var burner = new Burner())
            {
                burner.AddFolder("docs");
                // Two steps from the start reach SelectDrive, which is step 3, because no drive
                // has been chosen.
                burner.WorkNextStep();
                burner.WorkNextStep();
                Assert.Equal(Burner.State.SelectDrive, burner.GetState());
                Assert.Equal(3, burner.GetStateInfo().nCurrentStep);

                burner.WorkPrevStep();
                Assert.Equal(Burner.State.EnumDrives, burner.GetState());
                burner.WorkAbortStep();
                Assert.Equal(Burner.State.Aborted, burner.GetState());
                // Once aborted, Work returns OK but does not leave Aborted.
                Assert.Equal(Burner.Result.OK, burner.Work());
                Assert.Equal(Burner.State.Aborted, burner.GetState());
            }
        }

        [Fact]
        public void ASourceRemovedBeforeTheBurnGivesError()
        {
            using (var burner = new Burner())
            {
                burner.AddFile("a.txt", 5, source);
                // The source is deleted after it was queued, so the missing file only shows up
                // during the burn, and the error names its queued path.
                File.Delete(source);
                burner.SetCurrentDriveURI("file://" + driveA);

                burner.Work();
                Assert.Equal(Burner.State.Error, burner.GetState());
                Assert.Contains("a.txt", burner.GetError());
            }
        }
    }
}
