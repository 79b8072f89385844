/*
 * Wraps a native disc-burning context in a managed class. The constructor creates a context
 * pointer, each wrapper passes it back to the native functions, and Dispose frees it. Callers add
 * files and folders, then drive a step-based workflow through WorkNextStep, WorkPrevStep,
 * WorkAbortStep or Work, reading progress through GetState and GetStateInfo. Strings come back
 * from the native side as pointers, which getStringFromIntPtr copies into managed strings and then
 * releases natively. The drive list is read from the context on the first access to Drives and
 * cached after that.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BurningStudioSmart
{
    public class BurningStudioSmart : IDisposable
    {
        #region Constants, Enums, Structs

        /// <summary>
        /// Every DllImport below names this library, so changing this constant retargets all of
        /// them at once.
        /// </summary>
        private const string DllName = "bssmart.dll";

        public enum Project : short
        {
            Data = 0
        }

        public enum State : short
        {
            WaitFilesFolders = 0,
            Burn = 1,
            EnumDrives = 2,
            SelectDrive = 3,
            Aborted = 4,
            Error = 254,
            Done = 255
        }

        public enum ProgressType : short
        {
            Unknown = 0,
            Prepare = 1,
            Write = 2,
            SimulateWrite = 3,
            VerifyWrite = 4,
            InputAnalysis = 5,
            StoreDiscImage = 6,
            Prebuffering = 7,
            StreamPrepare = 8,
            StreamOpen = 9,
            Cache = 10
        }

        /// <summary>
        /// The step methods cast the native int to this short-backed enum, so codes outside 0 to 6
        /// come through as undefined Result values rather than throwing.
        /// </summary>
        public enum Result : short
        {
            OK = 0,
            NoFilesOrFolders = 1,
            NoDrivesEnumerated = 2,
            NoDriveOrDisc = 3,
            NoDrive = 4,
            DiscNotEmpty = 5,
            DiscTooSmall = 6
        }

        public enum Disc : short
        {
            None = 0,
            DVD = 1,
            BD = 2,
            CDR = 3
        }

        /// <summary>
        /// The native side fills this struct through a ref, so field order, types and packing must
        /// match its layout. The seven ints take 28 bytes, so fCurrentWriteSpeed starts at offset
        /// 32 after 4 bytes of padding. The three doubles then sit at 32, 40 and 48, the two Int64
        /// at 56 and 64, and the last four ints at 72 to 84, for 88 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct StateInfo
        {
            public int nSize;
            public int nState;
            public int nPercent;
            public int nStepCount;
            public int nCurrentStep;
            public int nDiscInDrive;
            public int nProject;
            public double fCurrentWriteSpeed;
            public double fCurrentReadSpeed;
            public double fWriteSpeed;
            public Int64 nDiscCapacity;
            public Int64 nDiscFree;
            public int nSecondsElapsed;
            public int nSecondsRemaining;
            public int nStatus;
            public int nProgressType;
        }

        #endregion

        #region pInvoke

        // ctor / dtor
        [DllImport(DllName)]
        private static extern IntPtr bssmart_CreateContextObject();

        /// <summary>
        /// Dispose ignores the returned pointer.
        /// </summary>
        [DllImport(DllName)]
        private static extern IntPtr bssmart_FreeObject(IntPtr pObject);

        // file / folder management
        [DllImport(DllName)]
        private static extern int bssmart_AddFile(IntPtr pContext, [MarshalAs(UnmanagedType.LPWStr)] string sFile, long nSize,
            [MarshalAs(UnmanagedType.LPWStr)] string sSourceFile);

        [DllImport(DllName)]
        private static extern int bssmart_AddFolder(IntPtr pContext, [MarshalAs(UnmanagedType.LPWStr)] string sFolder);

        [DllImport(DllName)]
        private static extern void bssmart_RemoveFilesAndFolders(IntPtr pContext);

        [DllImport(DllName)]
        private static extern int bssmart_GetFileCount(IntPtr pObject);

        [DllImport(DllName)]
        private static extern int bssmart_GetFolderCount(IntPtr pObject);

        /// <summary>
        /// This and the other IntPtr-returning string functions hand out native strings, which must
        /// be released with bssmart_FreeString after copying; getStringFromIntPtr does both steps.
        /// </summary>
        [DllImport(DllName)]
        private static extern IntPtr bssmart_GetFile(IntPtr pObject, int index);

        [DllImport(DllName)]
        private static extern IntPtr bssmart_GetFolder(IntPtr pObject, int index);

        [DllImport(DllName)]
        private static extern void bssmart_FreeString(IntPtr pObject);

        [DllImport(DllName)]
        private static extern int bssmart_GetState(IntPtr pObject);

        /// <summary>
        /// GetStateInfo treats a return of 1 as success.
        /// </summary>
        [DllImport(DllName)]
        private static extern int bssmart_GetStateInfo(IntPtr pObject, ref StateInfo pInfo);

        [DllImport(DllName)]
        private static extern void bssmart_EnumDrives(IntPtr pObject);

        [DllImport(DllName)]
        private static extern int bssmart_GetDriveCount(IntPtr pObject);

        [DllImport(DllName)]
        private static extern IntPtr bssmart_GetDriveName(IntPtr pObject, int nIndex);

        [DllImport(DllName)]
        private static extern IntPtr bssmart_GetDriveURI(IntPtr pObject, int nIndex);

        [DllImport(DllName)]
        private static extern IntPtr bssmart_GetDrivePath(IntPtr pObject, int nIndex);

        [DllImport(DllName)]
        private static extern IntPtr bssmart_GetError(IntPtr pObject);

        [DllImport(DllName)]
        private static extern int bssmart_WorkNextStep(IntPtr pObject);

        [DllImport(DllName)]
        private static extern int bssmart_WorkPrevStep(IntPtr pObject);

        [DllImport(DllName)]
        private static extern int bssmart_WorkAbortStep(IntPtr pObject);

        [DllImport(DllName)]
        private static extern int bssmart_Work(IntPtr pObject);

        [DllImport(DllName)]
        private static extern void bssmart_SetCurrentDriveURI(IntPtr pObject, [MarshalAs(UnmanagedType.LPWStr)] string sURI);

        #endregion
        #region Public member

        /// <summary>
        /// Zero before construction and again after Dispose. Every wrapper except Dispose passes it
        /// to the native side without checking it.
        /// </summary>
        private IntPtr instance = IntPtr.Zero; // native context

        /// <summary>
        /// Initializes a new instance of the <see cref="BurningStudioSmart"/> class.
        /// </summary>
        public BurningStudioSmart()
        {
            this.instance = bssmart_CreateContextObject();
        }

        /// <summary>
        /// Releases the native context.
        /// </summary>
        public void Dispose()
        {
            // The guard and the reset below make Dispose repeatable, since a second call sees Zero
            // and skips the native free.
            if (this.instance != IntPtr.Zero)
                bssmart_FreeObject(this.instance);
            this.instance = IntPtr.Zero;
        }

        /// <summary>
        /// Adds the file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="size">The size.</param>
        /// <param name="sourcefile">The sourcefile.</param>
        /// <returns></returns>
        public bool AddFile(string file, long size, string sourcefile)
        {
            // Any nonzero native result maps to true and zero maps to false; AddFolder follows the
            // same rule.
            return 0 != bssmart_AddFile(this.instance, file, size, sourcefile);
        }

        /// <summary>
        /// Adds the folder.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <returns></returns>
        public bool AddFolder(string folder)
        {
            return 0 != bssmart_AddFolder(this.instance, folder);
        }

        /// <summary>
        /// Removes the files and folders.
        /// </summary>
        public void RemoveFilesAndFolders()
        {
            bssmart_RemoveFilesAndFolders(this.instance);
        }

        /// <summary>
        /// Gets the file count.
        /// </summary>
        /// <returns></returns>
        public int GetFileCount()
        {
            return bssmart_GetFileCount(this.instance);
        }

        /// <summary>
        /// Gets the file.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public string GetFile(int index)
        {
            return getStringFromIntPtr(bssmart_GetFile(this.instance, index));
        }

        /// <summary>
        /// Gets the folder count.
        /// </summary>
        /// <returns></returns>
        public int GetFolderCount()
        {
            return bssmart_GetFolderCount(this.instance);
        }

        /// <summary>
        /// Gets the folder.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public string GetFolder(int index)
        {
            return getStringFromIntPtr(bssmart_GetFolder(this.instance, index));
        }

        /// <summary>
        /// The copy has to happen before bssmart_FreeString, because freeing first would leave
        /// PtrToStringAuto reading released memory. PtrToStringAuto returns null for a zero
        /// pointer, so callers may receive null.
        /// </summary>
        protected string getStringFromIntPtr(IntPtr p)
        {
            string sResult = Marshal.PtrToStringAuto(p);
            bssmart_FreeString(p);
            return sResult;
        }

        /// <summary>
        /// Gets the state.
        /// </summary>
        /// <returns></returns>
        public State GetState()
        {
            // The enum cast truncates the native int to short, so values outside the defined
            // members come through as undefined State values rather than throwing.
            return (State)bssmart_GetState(this.instance);
        }

        /// <summary>
        /// Gets the state info.
        /// </summary>
        /// <returns></returns>
        public StateInfo GetStateInfo()
        {
            // nSize tells the native side the size of the structure it fills.
            StateInfo info = new StateInfo();
            // With the layout described on the struct this is 88, telling the native side how many
            // bytes it may fill.
            info.nSize = Marshal.SizeOf<StateInfo>();
            // Any result other than 1 yields an all-zero struct, so a failed query reads as nState
            // 0, which is State.WaitFilesFolders, with 0 percent.
            if (1 == bssmart_GetStateInfo(this.instance, ref info))
                return info;
            return new StateInfo();
        }

        /// <summary>
        /// Gets the error.
        /// </summary>
        /// <returns></returns>
        public string GetError()
        {
            return getStringFromIntPtr(bssmart_GetError(this.instance));
        }

        /// <summary>
        /// Works the next step.
        /// </summary>
        /// <returns></returns>
        public Result WorkNextStep()
        {
            return (Result)bssmart_WorkNextStep(this.instance);
        }

        /// <summary>
        /// Works the prev step.
        /// </summary>
        /// <returns></returns>
        public Result WorkPrevStep()
        {
            return (Result)bssmart_WorkPrevStep(this.instance);
        }

        /// <summary>
        /// Works the abort step.
        /// </summary>
        /// <returns></returns>
        public Result WorkAbortStep()
        {
            return (Result)bssmart_WorkAbortStep(this.instance);
        }

        /// <summary>
        /// Works this instance.
        /// </summary>
        /// <returns></returns>
        public Result Work()
        {
            return (Result)bssmart_Work(this.instance);
        }

        /// <summary>
        /// Sets the current drive URI.
        /// </summary>
        /// <param name="uri">The URI.</param>
        public void SetCurrentDriveURI(string uri)
        {
            bssmart_SetCurrentDriveURI(this.instance, uri);
        }

        /// <summary>
        /// Cached drive list, null until the first read of Drives. Only enumDrives assigns it, so
        /// once filled it keeps returning the same list.
        /// </summary>
        protected IList<Drive> drives = null;

        /// <summary>
        /// Gets the drives.
        /// </summary>
        /// <returns></returns>
        public IList<Drive> Drives
        {
            get
            {
                // Lazy fill: the first read enumerates and later reads return the cached list.
                if (null == this.drives)
                    this.enumDrives();
                return this.drives;
            }
        }

        protected void enumDrives()
        {
            // This local shadows the field, and the field is set only after the loop finishes, so
            // an exception mid-loop leaves the cache null instead of partly filled.
            List<Drive> drives = new List<Drive>();
            // The count is re-queried on each pass. Each index from 0 to count-1 produces three
            // native strings, each copied and freed by getStringFromIntPtr.
            for (int i = 0; i < bssmart_GetDriveCount(this.instance); i++)
            {
                drives.Add(new Drive()
                {
                    Name = getStringFromIntPtr(bssmart_GetDriveName(this.instance, i)),
                    URI = getStringFromIntPtr(bssmart_GetDriveURI(this.instance, i)),
                    Path = getStringFromIntPtr(bssmart_GetDrivePath(this.instance, i))
                });
            }
            this.drives = drives;
        }
        #endregion
    }

    /// <summary>
    /// Plain holder for the three strings copied out of the native context for one drive.
    /// </summary>
    public class Drive
    {
        public string Name { get; set; }
        public string URI { get; set; }
        public string Path { get; set; }

        public override string ToString()
        {
            // For example, Name "Drive A" and Path "D:" give "Drive A (D:)". A null part
            // concatenates as empty, giving " ()" when both are null.
            return this.Name + " (" + this.Path + ")";
        }
    }
}
