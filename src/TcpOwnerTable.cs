/*
 * Reads the IPv4 TCP connection table of Windows with the owning process id of each row, and can
 * drop one connection through SetTcpEntry. Read copies each row into a managed Row, which keeps
 * the raw addresses and ports beside a host-order copy of the remote address. Reset sends those
 * raw fields back unchanged, so a Row taken from Read names its connection exactly. Format prints
 * a host-order address as dotted text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace BraroLin
{
    // The Windows table of TCP connections (GetExtendedTcpTable + OWNER_PID).
    // It tells which program holds each connection.
    internal static class TcpOwnerTable
    {
        /// <summary>
        /// AF_INET limits the table to IPv4. Table class 5 asks for rows in every state with the
        /// owning pid, which fixes the row layout read below.
        /// </summary>
        private const Int32 AF_INET = 2;
        private const Int32 TCP_TABLE_OWNER_PID_ALL = 5;
        private const UInt32 ERROR_INSUFFICIENT_BUFFER = 122;

        // SetTcpEntry resets a connection through its endpoints alone.
        private const UInt32 MIB_TCP_STATE_DELETE_TCB = 12;

        // Addresses and ports as the table holds them; RemoteHostOrder is the
        // remote address converted to host byte order.
        internal struct Row
        {
            public UInt32 State;
            public UInt32 RemoteHostOrder;
            public UInt32 Pid;

            public UInt32 LocalAddr;
            public UInt32 LocalPort;
            public UInt32 RemoteAddr;
            public UInt32 RemotePort;

            // MIB_TCP_STATE_SYN_SENT: the connection was requested but no reply has arrived from the target.
            public Boolean IsSynSent { get { return State == 3; } }

            // SYN_SENT or ESTABLISHED: a connection still in use.
            public Boolean IsActive { get { return State == 3 || State == 5; } }
        }

        /// <summary>
        /// Same field order as the first five fields of the owner row, so Reset can fill it
        /// straight from a Row.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW
        {
            public UInt32 dwState;
            public UInt32 dwLocalAddr;
            public UInt32 dwLocalPort;
            public UInt32 dwRemoteAddr;
            public UInt32 dwRemotePort;
        }

        /// <summary>
        /// Six 32-bit fields, 24 bytes per row. The table is a 4-byte count followed by these rows
        /// back to back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            public UInt32 dwState;
            public UInt32 dwLocalAddr;
            public UInt32 dwLocalPort;
            public UInt32 dwRemoteAddr;
            public UInt32 dwRemotePort;
            public UInt32 dwOwningPid;
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern UInt32 GetExtendedTcpTable(
            IntPtr pTcpTable, ref Int32 pdwSize, Boolean bOrder, Int32 ulAf,
            Int32 tableClass, UInt32 reserved);

        // Needs administrator rights.
        [DllImport("iphlpapi.dll")]
        private static extern UInt32 SetTcpEntry(ref MIB_TCPROW row);

        internal static List<Row> Read()
        {
            List<Row> rows = new List<Row>();
            Int32 size = 0;
            // The first call passes no buffer, only to learn the size needed in bytes;
            // ERROR_INSUFFICIENT_BUFFER is the expected answer here.
            UInt32 error = GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            // At most three sized attempts. If the table keeps outgrowing the buffer, the loop
            // ends and an empty list is returned. Any error code other than these two throws
            // Win32Exception.
            for (Int32 attempt = 0; attempt < 3; attempt++)
            {
                if (error != 0 && error != ERROR_INSUFFICIENT_BUFFER)
                {
                    throw new Win32Exception(unchecked((Int32)error));
                }

                // 4096 bytes of slack beyond the reported size leave room for rows added before
                // the second call.
                IntPtr table = Marshal.AllocHGlobal(size + 4096);
                try
                {
                    Int32 bytes = size + 4096;
                    error = GetExtendedTcpTable(table, ref bytes, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
                    if (error == ERROR_INSUFFICIENT_BUFFER)
                    {
                        // Between the two calls new connections could have grown the table.
                        size = bytes;
                        // continue still runs the finally, so the old buffer is freed before a
                        // larger one is allocated.
                        continue;
                    }
                    if (error != 0)
                    {
                        throw new Win32Exception(unchecked((Int32)error));
                    }

                    // The count comes from the first four bytes, and the rows start right after
                    // it.
                    Int32 count = Marshal.ReadInt32(table);
                    Int32 rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                    IntPtr cursor = new IntPtr(table.ToInt64() + 4);
                    for (Int32 i = 0; i < count; i++)
                    {
                        MIB_TCPROW_OWNER_PID raw = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(cursor, typeof(MIB_TCPROW_OWNER_PID));
                        Row row = new Row();
                        row.State = raw.dwState;
                        // Only this copy is byte-swapped; the raw fields stay in table order for
                        // Reset.
                        row.RemoteHostOrder = NetToHost(raw.dwRemoteAddr);
                        row.Pid = raw.dwOwningPid;
                        row.LocalAddr = raw.dwLocalAddr;
                        row.LocalPort = raw.dwLocalPort;
                        row.RemoteAddr = raw.dwRemoteAddr;
                        row.RemotePort = raw.dwRemotePort;
                        rows.Add(row);
                        cursor = new IntPtr(cursor.ToInt64() + rowSize);
                    }

                    return rows;
                }
                finally
                {
                    Marshal.FreeHGlobal(table);
                }
            }

            return rows;
        }

        // Resets a connection by its exact endpoints.
        internal static Boolean Reset(Row row)
        {
            MIB_TCPROW param = new MIB_TCPROW();
            param.dwState = MIB_TCP_STATE_DELETE_TCB;
            param.dwLocalAddr = row.LocalAddr;
            param.dwLocalPort = row.LocalPort;
            param.dwRemoteAddr = row.RemoteAddr;
            param.dwRemotePort = row.RemotePort;
            // Zero means success. Any error code, including a refusal for lack of administrator
            // rights, gives false.
            return SetTcpEntry(ref param) == 0;
        }

        private static UInt32 NetToHost(UInt32 raw)
        {
            // Swaps byte order. On a little-endian machine, the table bytes C0 A8 01 02 read as
            // 0x0201A8C0, become 0xC0A80102, and Format prints that as 192.168.1.2.
            return ((raw & 0x000000FFu) << 24)
                | ((raw & 0x0000FF00u) << 8)
                | ((raw & 0x00FF0000u) >> 8)
                | ((raw & 0xFF000000u) >> 24);
        }

        internal static String Format(UInt32 hostOrder)
        {
            // Expects host order, so the high byte is printed first.
            return (hostOrder >> 24) + "." + ((hostOrder >> 16) & 0xFFu) + "." + ((hostOrder >> 8) & 0xFFu) + "." + (hostOrder & 0xFFu);
        }
    }
}
