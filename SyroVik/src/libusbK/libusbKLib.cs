using System.Runtime.InteropServices;
using System;


namespace libusbK
{
    #region Configuration

    /// <summary>Static options used to configure the library behavior.</summary>
    public static class AllKOptions
    {
        #region Alternate Dll

        /// <summary>Provides access to the <see cref="AllKConstants.LIBUSBK_DLL"/> path string value.  the default value is null.</summary>
        public static string LIBUSBK_FULLPATH_TO_ALTERNATE_DLL;

        #endregion
    }
    #endregion

    #region KLIB && KLIB_HANDLE
    /// <summary>Defines a set of API handle type codes.</summary>
    public enum KLIB_HANDLE_TYPE
    {
        /// <summary>A KLIB_HANDLE containing a HotK context.</summary>
        HOTK = 0,

        /// <summary>A KLIB_HANDLE containing a UsbK context.</summary>
        USBK,

        /// <summary>A KLIB_HANDLE containing a INSTANCE_HANDLE_CONTEXT context.</summary>
        USBSHAREDK,

        /// <summary>A KLIB_HANDLE containing a LstK (device list) context.</summary>
        LSTK,

        /// <summary>A KLIB_HANDLE containing a PipeIdInfo context.</summary>
        LSTINFOK,

        /// <summary>A KLIB_HANDLE containing a WINOVERLAPPED context.</summary>
        OVLK,

        /// <summary>A KLIB_HANDLE containing a OvlK context.</summary>
        OVLPOOLK,

        /// <summary>A KLIB_HANDLE containing a StmK context.</summary>
        STMK,

        /// <summary>The number of internally defined <see cref="KLIB_HANDLE_TYPE">handle types</see>.</summary>
        COUNT
    }

    #endregion

    #region KLIB_HANDLE
    /// <summary>Defines the common set shared by all library handle context types.</summary>
    public interface IKLIB_HANDLE
    {
        /// <summary>Sets the context value associated with the library Handle.  The vslue can be retreived later by calling <see cref="GetContext"/>.</summary>
        /// <param name="UserContext">A user-defined pointer value.</param>
        /// <returns>True on success.</returns>
        bool SetContext(IntPtr UserContext);

        /// <summary>Gets the context value associated with the library Handle.</summary>
        /// <returns>The library handle context value.</returns>
        IntPtr GetContext();

        /// <summary>Sets a callback that is called by the library just before the associated Handle shuts down.</summary>
        /// <param name="CleanupCallback">A KLIB_HANDLE_CLEANUP_CB callback.</param>
        /// <returns>Always true.</returns>
        bool SetCleanupCallback(KLIB_HANDLE_CLEANUP_CB CleanupCallback);
        /// <summary>Get the type of library handle associated with an instance of a IKLIB_HANDLE object.</summary>
        /// <value>A <see cref="KLIB_HANDLE_TYPE"/> enum value.</value>
        KLIB_HANDLE_TYPE HandleType { get; }
        /// <summary>Get the internal handle pointer associated with an instance of a IKLIB_HANDLE object.</summary>
        /// <value>A unmanaged pointer value.</value>
        IntPtr Pointer { get; }
    }
    #endregion

    #region KLST
    /// <summary>Defines a set a flag bitmasks used to specify device list options.</summary>
    [Flags]
    public enum KLST_FLAG
    {
        /// <summary>No flags specified.</summary>
        NONE = 0,

        /// <summary>Include the kernel driver interface GUID in the device info of a KLST_DEVINFO instance.</summary>
        INCLUDE_RAWGUID = 0x1,

        /// <summary>Include device instances that are NOT connected.</summary>
        INCLUDE_DISCONNECT = 0x2,
    }

    /// <summary>Defines a set a flag bitmasks used to indicate changes in the device list on each sync call.</summary>
    [Flags]
    public enum KLST_SYNC_FLAG
    {
        /// <summary>No changes made to device list.</summary>
        NONE = 0,

        /// <summary>The device list does not contain any tracked device instances.</summary>
        UNCHANGED = 0x1,

        /// <summary>Device instances were added to the device list.</summary>
        ADDED = 0x2,

        /// <summary>Device instances were removed from the device list.</summary>
        REMOVED = 0x4,

        /// <summary>Device instances had a connected value that changed from <b>TRUE</b> to <b>FALSE</b> or vice-versa.</summary>
        /// <remarks>This flag only applies to device instances that are tracked in the device list.</remarks>
        CONNECT_CHANGE = 0x8,

        /// <summary>The bitmask for all valid <see cref="KLST_SYNC_FLAG"/> definitions.</summary>
        MASK = 0xF,
    }
    #endregion

    #region OVLK
    /// <summary>Defines a set a flag bitmasks used to specify overlapped pool options.</summary>
    [Flags]
    public enum KOVL_POOL_FLAG
    {
        /// <summary>No flags specified.</summary>
        NONE = 0,
    }

    /// <summary>Defines a set a flag bitmasks used to specify overlapped wait options.</summary>
    [Flags]
    public enum KOVL_WAIT_FLAG
    {
        /// <summary>No flags specified.</summary>
        NONE = 0,

        /// <summary>Release the overlapped object when a wait succeeds and the transfer did not time-out.</summary>
        RELEASE_ON_SUCCESS = 0x1,

        /// <summary>Release the overlapped object when a wait fails and the transfer did not time-out.</summary>
        RELEASE_ON_FAIL = 0x2,

        /// <summary>Release the overlapped object when a wait succeeds or fails and the transfer did not time-out.</summary>
        RELEASE_ON_SUCCESS_FAIL = (RELEASE_ON_SUCCESS | RELEASE_ON_FAIL),

        /// <summary>Cancel the transfer when a wait times out.</summary>
        CANCEL_ON_TIMEOUT = 0x4,

        /// <summary>Release the overlapped object when a wait times out.</summary>
        RELEASE_ON_TIMEOUT = 0x8 | CANCEL_ON_TIMEOUT,

        /// <summary>Release the overlapped object always; regardless of the returned status or timeout.</summary>
        RELEASE_ALWAYS = (RELEASE_ON_SUCCESS_FAIL | RELEASE_ON_TIMEOUT),

        /// <summary>Allow pending overlapped operations to be cancelled when the wait event becomes alertable.</summary>
        ALERTABLE = 0x10
    }
    #endregion

    #region ISO
    /// <summary>Defines a set a flag bitmasks used to specify isochronous transfer options.</summary>
    [Flags]
    public enum KISO_FLAG
    {
        /// <summary>No flags specified.</summary>
        NONE = 0,

        /// <summary>Specifies that the seventh argument pointed to by 'StartFrame' is set to the 'StartFrame' of the transfer rather than the current USB frame.</summary>
        SET_START_FRAME = 0x1,
    }


    #endregion ISO

    #region HotK

    /// <summary>Defines a set a flag bitmasks used to specify hot-plug options.</summary>
    [Flags]
    public enum KHOT_FLAG
    {
        /// <summary>No flags specified.</summary>
        NONE = 0,

        /// <summary>The HOT registered pattern matches already plugged devices.</summary>
        PLUG_ALL_ON_INIT = 0x1,

        /// <summary>The arrival calback gets called for a match pattern even if the arrival device instance has already been passed for a previous pattern.</summary>
        PASS_DUPE_INSTANCE = 0x2,

        /// <summary>Arrivals and removals are posted as user messages.</summary>
        POST_USER_MESSAGE = 0x4,
    }

    #endregion

    #region libusbK StatisticsK

    #region KSTM
    /// <summary>Defines a set a flag bitmasks used to specify stream options.</summary>
    [Flags]
    public enum KSTM_FLAG : uint
    {
        /// <summary>No flags specified.</summary>
        NONE = 0,

        /// <summary>Partial transfers are not allowed.</summary>
        NO_PARTIAL_XFERS = 0x00100000,

        /// <summary>Specifies that a transfer timeout is used.</summary>
        USE_TIMEOUT = 0x80000000,

        /// <summary>A mask for the only bits that are relavant when setting/retreiving the USE_TIMEOUT value.</summary>
        TIMEOUT_MASK = 0x0001FFFF,
    }
    /// <summary>Specifies a Transfer Completion result for a transfer.</summary>
    public enum KSTM_COMPLETE_RESULT
    {
        /// <summary>Specifies that the memory address points to a transfer context that is valid and the transfer has been completed.</summary>
        VALID = 0,

        /// <summary>Specifies that the transfer has been completed and is invalid.</summary>
        INVALID = 1,
    }

    /// <summary>Defines a callback set used to call event handlers for user-defined transfer operations.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    public struct KSTM_CALLBACK
    {
        /// <summary>User-defined callback called for each overlapped result that is not I/O pending, timeout or success.</summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public KSTM_ERROR_CB Error;

        /// <summary>User-defined callback called just after overlapped I/O has been successfully submitted to the library.</summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public KSTM_SUBMIT_CB Submit;

        /// <summary>User-defined callback for each overlapped I/O request that has been completed (successfully or not).</summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public KSTM_COMPLETE_CB Complete;

        /// <summary>User-defined callback called when an internal streaming thread is started.</summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public KSTM_STARTED_CB Started;

        /// <summary>User-defined callback called when an internal streaming thread has stopped.</summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public KSTM_STOPPED_CB Stopped;

        /// <summary>User-defined callback called for each completed overlapped I/O request before the Complete callback.</summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public KSTM_BEFORE_COMPLETE_CB BeforeComplete;

    };

    #endregion

    #endregion
}
