using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace KSClientDAO
{
    /// <summary>
    /// Calls into the ODBC driver manager to list the data sources (DSNs). Windows has odbc32.dll;
    /// Mono maps that name to unixODBC's libodbc.so.2 on Linux. Return codes are ODBC's: 0 success,
    /// 1 success with info, 100 no more data, -1 error. Without a driver manager installed the
    /// calls return -1 instead of throwing, so callers see an empty list.
    /// </summary>
    public static class ODBCWrapper
    {
        private const short SQL_ERROR = -1;
        private const short SQL_SUCCESS_WITH_INFO = 1;

        /// <summary>
        /// Native environment handles are pointer-sized, while callers keep an int; the int they
        /// hold is a key into this table.
        /// </summary>
        private static readonly List<IntPtr> _environments = new List<IntPtr>();

        [DllImport("odbc32.dll", EntryPoint = "SQLAllocEnv")]
        private static extern short NativeSQLAllocEnv(out IntPtr environmentHandle);

        [DllImport("odbc32.dll", EntryPoint = "SQLDataSources", CharSet = CharSet.Ansi)]
        private static extern short NativeSQLDataSources(IntPtr environmentHandle, ushort direction,
            StringBuilder serverName, short bufferLength1, out short nameLength1,
            StringBuilder description, short bufferLength2, out short nameLength2);

        /// <summary>Allocates an ODBC environment; henv receives its handle key.</summary>
        public static short SQLAllocEnv(ref int henv)
        {
            IntPtr handle;
            short ret;
            try
            {
                ret = NativeSQLAllocEnv(out handle);
            }
            catch (DllNotFoundException)
            {
                return SQL_ERROR;
            }
            catch (EntryPointNotFoundException)
            {
                return SQL_ERROR;
            }

            if (ret != 0 && ret != SQL_SUCCESS_WITH_INFO)
            {
                return ret;
            }

            lock (_environments)
            {
                _environments.Add(handle);
                henv = _environments.Count;
            }
            return ret;
        }

        /// <summary>
        /// Reads the next data source: its name into server and its driver description into
        /// driver. Direction 32 starts with the system DSNs, 2 with all DSNs, 1 fetches the next.
        /// </summary>
        public static int SQLDataSources(int henv, short direction, StringBuilder server, int serverBufferLength, ref int serverLength,
            StringBuilder driver, int driverBufferLength, ref int driverLength)
        {
            IntPtr handle;
            lock (_environments)
            {
                if (henv < 1 || henv > _environments.Count)
                {
                    return SQL_ERROR;
                }
                handle = _environments[henv - 1];
            }

            short nameLength;
            short descriptionLength;
            server.Length = 0;
            driver.Length = 0;
            short ret = NativeSQLDataSources(handle, (ushort)direction,
                server, (short)Math.Min(serverBufferLength, short.MaxValue), out nameLength,
                driver, (short)Math.Min(driverBufferLength, short.MaxValue), out descriptionLength);
            serverLength = nameLength;
            driverLength = descriptionLength;
            return ret;
        }
    }
}
