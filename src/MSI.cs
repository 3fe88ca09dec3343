using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GoSignUpdater
{
    class MSI
    {
        /// <summary>
        /// Values 0 to 5 select the base UI level. The values from 0x20 up are flags that are OR'ed
        /// onto a base level, as the updater does with NONE | SOURCERESONLY | UACONLY.
        /// </summary>
        public enum INSTALLUILEVEL
        {
            INSTALLUILEVEL_NOCHANGE = 0,
            INSTALLUILEVEL_DEFAULT = 1,
            INSTALLUILEVEL_NONE = 2,
            INSTALLUILEVEL_BASIC = 3,
            INSTALLUILEVEL_REDUCED = 4,
            INSTALLUILEVEL_FULL = 5,
            INSTALLUILEVEL_ENDDIALOG = 0x80,
            INSTALLUILEVEL_PROGRESSONLY = 0x40,
            INSTALLUILEVEL_HIDECANCEL = 0x20,
            INSTALLUILEVEL_SOURCERESONLY = 0x100,
            INSTALLUILEVEL_UACONLY = 0x200
        }
        public enum INSTALLLOGATTRIBUTES
        {
            INSTALLLOGATTRIBUTES_APPEND = 1,
            INSTALLLOGATTRIBUTES_FLUSHEACHLINE = 2
        }

        /// <summary>
        /// Several names share a value on purpose (PROPERTYDUMP and PROGRESS are both 1024, VERBOSE
        /// and INITIALIZE are both 4096), so the meaning depends on whether the value goes to
        /// MsiEnableLog or to MsiSetExternalUI.
        /// </summary>
        public enum INSTALLLOGMODE
        {
            INSTALLLOGMODE_FATALEXIT = 1,
            INSTALLLOGMODE_ERROR = 2,
            INSTALLLOGMODE_WARNING = 4,
            INSTALLLOGMODE_USER = 8,
            INSTALLLOGMODE_INFO = 16,
            INSTALLLOGMODE_RESOLVESOURCE = 64,
            INSTALLLOGMODE_OUTOFDISKSPACE = 128,
            INSTALLLOGMODE_ACTIONSTART = 256,
            INSTALLLOGMODE_ACTIONDATA = 512,
            INSTALLLOGMODE_COMMONDATA = 2048,
            INSTALLLOGMODE_PROPERTYDUMP = 1024,
            INSTALLLOGMODE_VERBOSE = 4096,
            INSTALLLOGMODE_EXTRADEBUG = 8192,
            INSTALLLOGMODE_LOGONLYONERROR = 16384,
            INSTALLLOGMODE_PROGRESS = 1024,
            INSTALLLOGMODE_INITIALIZE = 4096,
            INSTALLLOGMODE_TERMINATE = 8192,
            INSTALLLOGMODE_SHOWDIALOG = 16384,
            INSTALLLOGMODE_FILESINUSE = 32
        }

        public enum TRANSACTION_ATTRIBUTE
        {
            MSITRANSACTION_CHAIN_EMBEDDEDUI = 1
        }

        public enum TRANSACTION_STATE
        {
            MSITRANSACTIONSTATE_ROLLBACK = 0,
            MSITRANSACTIONSTATE_COMMIT = 1
        }

        /// <summary>
        /// ADVERTISED and REMOVED share the value 1. Passing ABSENT (2) to MsiConfigureProduct
        /// uninstalls the product.
        /// </summary>
        public enum INSTALLSTATE
        {
            INSTALLSTATE_NOTUSED = -7,
            INSTALLSTATE_BADCONFIG = -6,
            INSTALLSTATE_INCOMPLETE = -5,
            INSTALLSTATE_SOURCEABSENT = -4,
            INSTALLSTATE_MOREDATA = -3,
            INSTALLSTATE_INVALIDARG = -2,
            INSTALLSTATE_UNKNOWN = -1,
            INSTALLSTATE_BROKEN = 0,
            INSTALLSTATE_ADVERTISED = 1,
            INSTALLSTATE_REMOVED = 1,
            INSTALLSTATE_ABSENT = 2,
            INSTALLSTATE_LOCAL = 3,
            INSTALLSTATE_SOURCE = 4,
            INSTALLSTATE_DEFAULT = 5
        }

        /// <summary>
        /// The message type is carried in the high byte, and the low bits can hold extra flags, so
        /// compare against these values only after masking.
        /// </summary>
        public enum INSTALLMESSAGE
        {
            INSTALLMESSAGE_FATALEXIT = 0x00000000,
            INSTALLMESSAGE_ERROR = 0x01000000,
            INSTALLMESSAGE_WARNING = 0x02000000,
            INSTALLMESSAGE_USER = 0x03000000,
            INSTALLMESSAGE_INFO = 0x04000000,
            INSTALLMESSAGE_FILESINUSE = 0x05000000,
            INSTALLMESSAGE_RESOLVESOURCE = 0x06000000,
            INSTALLMESSAGE_OUTOFDISKSPACE = 0x07000000,
            INSTALLMESSAGE_ACTIONSTART = 0x08000000,
            INSTALLMESSAGE_ACTIONDATA = 0x09000000,
            INSTALLMESSAGE_PROGRESS = 0x0A000000,
            INSTALLMESSAGE_COMMONDATA = 0x0B000000,
            INSTALLMESSAGE_INITIALIZE = 0x0C000000,
            INSTALLMESSAGE_TERMINATE = 0x0D000000,
            INSTALLMESSAGE_SHOWDIALOG = 0x0E000000
        }

        /// <summary>
        /// Callback for MsiSetExternalUI. The IntPtr returned is the reply to the installer, and a
        /// Cancel result stops the running operation.
        /// </summary>
        public delegate IntPtr InstallUIHandler(IntPtr context, INSTALLMESSAGE messageType, string message);

        public const int MSIDBOPEN_READONLY = 0;
        public const int MSIDBOPEN_TRANSACT = 1;
        public const int MSIDBOPEN_DIRECT = 2;
        public const int MSIDBOPEN_CREATE = 3;
        public const int MSIDBOPEN_CREATEDIRECT = 4;
        
        public const int MSICOLINFO_NAMES = 0;
        public const int MSICOLINFO_TYPES = 1;

        //
        // Summary:
        //     Installer function prototypes.
        //

        [DllImport("msi.dll", CallingConvention = CallingConvention.Winapi,
            EntryPoint = "MsiEnumRelatedProducts", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern UInt32 MsiEnumRelatedProducts(string strUpgradeCode, Int32 reserved, Int32 iIndex, StringBuilder sbProductCode);

        //
        // Summary:
        //     Retrieves product information for published and advertised products.
        //
        // Parameters:
        //   product:
        //     Specifies the product code of the product about which to retrieve information.
        //
        //   property:
        //     Specifies the product property to retrieve.
        //
        //   valueBuf:
        //     Pointer to buffer that receives the requested information.
        //
        //   len:
        //     Pointer to the number of bytes to copy into lpValueBuf. This count includes the
        //     terminating null byte. If lpValueBuf is NULL, len specifies the length of the
        //     string for buffer allocation and the property's value is not returned.
        //
        // Returns:
        //     If the function succeeds, the return value is <see cref="F:Microsoft.Deployment.WindowsInstaller.Native.Error.SUCCESS" />.If
        //     the function fails, the return value is a Windows Installer error code.
        [DllImport(@"msi.dll", EntryPoint = "MsiGetProductInfo",
            CharSet = CharSet.Unicode, ExactSpelling = false,
            CallingConvention = CallingConvention.Winapi)]
        public static extern int MsiGetProductInfo(
            [In] string product,
            [In] string property,
            [Out] StringBuilder valueBuf,
            ref int len
        );

        [DllImport("msi.dll", CallingConvention = CallingConvention.Winapi,
            EntryPoint = "MsiConfigureProduct", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern UInt32 MsiConfigureProduct(string strProductCode, Int32 installLvl, INSTALLSTATE installState);

        //
        // Summary:
        //     Installs or configures a product.
        //
        // Parameters:
        //   pkgPath:
        //     Path to package to be applied to the product.
        //
        //   cliOpt:
        //     Command line property settings. See Command_Line for information about the format
        //     of the command line.
        //
        // Returns:
        //     If the function succeeds, the return value is <see cref="F:Microsoft.Deployment.WindowsInstaller.Native.Error.SUCCESS" />.If
        //     the function fails, the return value is a Windows Installer error code.
        [DllImport("msi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        public static extern int MsiInstallProduct(
            [MarshalAs(UnmanagedType.LPWStr), In] string pkgPath,
            [MarshalAs(UnmanagedType.LPWStr), In] string cliOpt
        );

        /// <summary>
        /// phWnd is passed by ref because the installer writes the previous owner window back into
        /// it.
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public extern static int MsiSetInternalUI(
            [In, MarshalAs(UnmanagedType.U4)] INSTALLUILEVEL dwUILevel,
            ref IntPtr phWnd);

        /// <summary>
        /// Returns the handler that was installed before, so the caller can put it back after the
        /// operation.
        /// </summary>
        [DllImport("msi.dll")]
        public extern static InstallUIHandler MsiSetExternalUI(
            InstallUIHandler handler,
            INSTALLLOGMODE messageFilter,
            IntPtr context);

        //
        // Sets up the logging for installations.
        //
        // Parameters:
        //   dwLogMode:
        //     Mode to be set for type of logging for the installation.
        //
        //   szLogFile:
        //     Null-terminated string that specifies fully qualified path to log file.
        //
        //   dwLogAttributes:
        //     Attributes for logging.
        //
        // Returns:
        //     If the function succeeds, the return value is <see cref="F:Microsoft.Deployment.WindowsInstaller.Native.Error.SUCCESS" />.If
        //     the function fails, the return value is a Windows Installer error code.
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true,
            CallingConvention = CallingConvention.Winapi)]
        public static extern UInt32 MsiEnableLog(
            [MarshalAs(UnmanagedType.U4), In] INSTALLLOGMODE dwLogMode,
            [In] string szLogFile,
            [MarshalAs(UnmanagedType.U4), In] INSTALLLOGATTRIBUTES dwLogAttributes
        );

        /// <summary>
        /// Start a MSI transaction
        /// </summary>
        /// <param name="szName">Transaction name</param>
        /// <param name="dwTransactionAttributes">Attributes</param>
        /// <param name="phTransactionHandle">Handle to transaction</param>
        /// <param name="phChangeOfOwnerEvent"></param>
        /// <returns></returns>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi, PreserveSig = true)]
        public static extern UInt32 MsiBeginTransaction(
            [MarshalAs(UnmanagedType.LPWStr), In] String szName,
            TRANSACTION_ATTRIBUTE dwTransactionAttributes,
            out IntPtr phTransactionHandle,
            out IntPtr phChangeOfOwnerEvent
        );

        //
        // Terminates the current transaction, and either commits or rolls back the changes
        // that were made.
        //
        // Parameters:
        //   dwTransactionState:
        //     The state of the transaction.
        //
        // Returns:
        //     If the function succeeds, the return value is <see cref="F:Microsoft.Deployment.WindowsInstaller.Native.Error.SUCCESS" />.If
        //     the function fails, the return value is a Windows Installer error code.
        [DllImport(@"msi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi,
            PreserveSig = true)]
        public static extern UInt32 MsiEndTransaction(
            [MarshalAs(UnmanagedType.U4), In] TRANSACTION_STATE dwTransactionState
        );

        //
        // Closes an open Windows Installer handle.
        //
        // Parameters:
        //   hAny:
        //     Windows Installer handle to close.
        //
        // Returns:
        //     If the function succeeds, the return value is <see cref="F:Microsoft.Deployment.WindowsInstaller.Native.Error.SUCCESS" />.If
        //     the function fails, the return value is a Windows Installer error code.
        [DllImport("msi.dll", ExactSpelling = true)]
        public static extern UInt32 MsiCloseHandle(
            IntPtr hAny
        );

        //
        // Prepares a database query and returns a handle to the view.
        //
        // Parameters:
        //   szQuery:
        //     Null-terminated string that specifies the query to execute.
        //
        // Returns:
        //     If the function succeeds, the return value is 0 and phView receives the view
        //     handle. If the function fails, the return value is a Windows Installer error code.
        [DllImport(@"msi.dll", EntryPoint = "MsiDatabaseOpenView",
            CallingConvention = CallingConvention.Winapi,
            CharSet = CharSet.Unicode, ExactSpelling = false)]
        public static extern int MsiDatabaseOpenView(
            IntPtr hDatabase,
            [MarshalAs(UnmanagedType.LPWStr)]
            string szQuery,
            out IntPtr phView);

        /// <summary>
        /// A null phPersist value (IntPtr.Zero) opens the database read-only.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiOpenDatabase", SetLastError = true)]
        public static extern UInt32 MsiOpenDatabase(string szDatabasePath, IntPtr phPersist, out IntPtr phDatabase);

        //
        // Executes the query specified in a Microsoft.Deployment.WindowsInstaller.Native.View.MsiViewPrepare(IntPtr,System.String,System.IntPtr@)
        // call.
        //
        // Parameters:
        //   hView:
        //     Handle to the view.
        //
        //   hRecord:
        //     Pointer to a Microsoft.Deployment.WindowsInstaller.Native.Record handle. All question
        //     mark (?) parameter markers in the preparation string for the view are replaced
        //     with the values in this record. If there are no parameters in the query, this
        //     parameter can be null.
        //
        // Returns:
        //     If the function succeeds, the return value is <see cref="F:Microsoft.Deployment.WindowsInstaller.Native.Error.SUCCESS" />.If
        //     the function fails, the return value is a Windows Installer error code.
        [DllImport(@"msi.dll", EntryPoint = "MsiViewExecute",
            CharSet = CharSet.Unicode, ExactSpelling = false,
            CallingConvention = CallingConvention.Winapi)]
        public static extern int MsiViewExecute(
            IntPtr hView,
            IntPtr hRecord);

        //
        // Returns the requested column information for a Microsoft.Deployment.WindowsInstaller.Native.View.MsiViewExecute(IntPtr,System.IntPtr).
        //
        // Parameters:
        //   hView:
        //     Handle to the view.
        //
        //   eColumnInfo:
        //     A value of the COLUMN_INFO that specifies the information to return. Set this
        //     parameter to provide the names of the columns or their types.
        //
        //   hRecord:
        //     Pointer to the new hRecord handle. The handle contains column labels or types.
        //     Labels default to those in the query statement. The record returned does not contain selected data.
        [DllImport("msi.dll", CallingConvention = CallingConvention.Winapi, ExactSpelling = true)]
        public static extern UInt32 MsiViewGetColumnInfo(
            IntPtr hView,
            int eColumnInfo,
            out IntPtr hRecord);

        /**
         * Get the number of fields in a record
         *  hRecord: handle to the record
         *  returns: count of fields
         *  
         */
        [DllImport("msi.dll", CallingConvention = CallingConvention.Winapi, ExactSpelling = true)]
        public static extern int MsiRecordGetFieldCount(IntPtr hRecord);

        /**
         * Get a string value from a field
         */
        [DllImport("msi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        public static extern int MsiRecordGetString(IntPtr hRecord,
                                                    int iField,
                                                    StringBuilder szValueBuf,
                                                    ref int pcchValueBuf);

        /**
         * Fetch the next record in a query result
         *  hView: handle to a view, obtained by means of MsiOpenView, and with a valid previous call to MsiViewExecute
         *  hRecord: a pointer to the record, or NULL which is returned when no more records are left
         *  
         */
        [DllImport("msi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        public static extern UInt32 MsiViewFetch(
            IntPtr hView,
            out IntPtr hRecord);


        /// <summary>
        /// Reads a string field of a record into a buffer of length + 1 characters, the extra slot
        /// holding the terminating null. With length 128 the builder starts at 129 and that
        /// capacity is passed as the in/out size, so a longer value makes the call return a nonzero
        /// code and this throws.
        /// </summary>
        public static string GetString(IntPtr hRecord, int field, int length)
        {
            StringBuilder sb = new StringBuilder(length + 1);
            int capacity = sb.Capacity;

            int result = MsiRecordGetString(hRecord, field, sb, ref capacity);
            if (result != 0)
                throw new Exception("MsiRecordGetString failed - " + result);

            return sb.ToString();
        }

        /// <summary>
        /// Reports whether the product is installed per machine (elevated). This is valid only when
        /// the call returns 0.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern uint MsiIsProductElevated(
               [In, MarshalAs(UnmanagedType.LPWStr)] string szProductCode,
               [Out, MarshalAs(UnmanagedType.Bool)] out bool pfElevated);


        /// <summary>
        /// Adds a source location to the product's source list, so a later maintenance or removal
        /// can find the package.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiSourceListAddSource(
            [MarshalAs(UnmanagedType.LPWStr), In] string szProduct,
            [MarshalAs(UnmanagedType.LPWStr), In] string szUsername,
            [MarshalAs(UnmanagedType.U4), In] int reserved,
            [MarshalAs(UnmanagedType.LPWStr), In] string szSource);

        /// <summary>
        /// Builds the packed form of a product code that Windows Installer uses under its registry
        /// keys. The first three groups are reversed character by character and every pair after
        /// them is swapped. For example, a code starting 12345678-ABCD-EF01-2345-... becomes
        /// 87654321DCBA10FE3254..., uppercase and without braces or hyphens.
        /// </summary>
        public static string TranslateMsiProductCode(Guid productCode)
        {
            // Format "N" gives 32 hex digits with no hyphens or braces, so every index below lies
            // between 0 and 31.
            string guid = productCode.ToString("N").ToUpper();

            StringBuilder transformed = new StringBuilder(guid);
            transformed[0] = guid[7];
            transformed[1] = guid[6];
            transformed[2] = guid[5];
            transformed[3] = guid[4];
            transformed[4] = guid[3];
            transformed[5] = guid[2];
            transformed[6] = guid[1];
            transformed[7] = guid[0];

            transformed[8] = guid[11];
            transformed[9] = guid[10];
            transformed[10] = guid[9];
            transformed[11] = guid[8];

            transformed[12] = guid[15];
            transformed[13] = guid[14];
            transformed[14] = guid[13];
            transformed[15] = guid[12];

            // From here on the characters are swapped in pairs (16<->17, 18<->19 and so on), not
            // reversed as a whole group.
            transformed[16] = guid[17];
            transformed[17] = guid[16];
            transformed[18] = guid[19];
            transformed[19] = guid[18];

            transformed[20] = guid[21];
            transformed[21] = guid[20];
            transformed[22] = guid[23];
            transformed[23] = guid[22];

            transformed[24] = guid[25];
            transformed[25] = guid[24];
            transformed[26] = guid[27];
            transformed[27] = guid[26];
            transformed[28] = guid[29];
            transformed[29] = guid[28];
            transformed[30] = guid[31];
            transformed[31] = guid[30];
            return transformed.ToString();
        }
    }
}
