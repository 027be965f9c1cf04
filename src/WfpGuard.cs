/*
 * Builds and removes Windows Filtering Platform filters that block traffic apart from listed
 * exceptions. Both factory methods hand a delegate to Build, which opens an engine session, begins
 * a transaction, adds a sublayer under a fresh GUID, lets the delegate add filters through
 * AddFilter, and commits. If any step fails, it closes the session and returns null with the
 * message. Allocations keeps the unmanaged names and condition values alive until the commit. The
 * filter ids collected under gate let Dispose delete the filters, then the sublayer, then close
 * the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace BraroLin
{
    /// <summary>
    /// Block filters in the Windows Filtering Platform, used while Windows Firewall is off and its
    /// rules are not enforced. The filters of one guard sit in a sublayer of their own, added in
    /// one transaction; Dispose deletes them and closes the engine session. In a dynamic session
    /// Windows also drops them when the process ends, so a crash cannot leave them behind.
    /// </summary>
    internal sealed class WfpGuard : IDisposable
    {
        const uint RpcCAuthnWinnt = 10;
        /// <summary>
        /// OpenEngine sets this in FWPM_SESSION0.flags only when dynamicSession is true; otherwise
        /// the flags stay 0.
        /// </summary>
        const uint SessionFlagDynamic = 0x1;
        const uint ActionBlock = 0x1001;   // FWP_ACTION_BLOCK | FWP_ACTION_FLAG_TERMINATING
        const uint ActionPermit = 0x1002;  // FWP_ACTION_PERMIT | FWP_ACTION_FLAG_TERMINATING
        /// <summary>
        /// Tags written into FWP_VALUE0.type. Uint8 is for the filter weight, Uint16 for ports,
        /// Uint32 for the flags condition, ByteBlob for app ids, and the two mask types for
        /// addresses.
        /// </summary>
        const uint TypeUint8 = 1, TypeUint16 = 2, TypeUint32 = 3, TypeByteBlob = 12, TypeV4AddrMask = 0x100, TypeV6AddrMask = 0x101;
        /// <summary>
        /// With MatchFlagsAllSet, a condition matches when every bit of its value is set in the
        /// connection's flags. The loopback permit uses it.
        /// </summary>
        const uint MatchEqual = 0, MatchFlagsAllSet = 6;
        const uint ConditionFlagIsLoopback = 0x1;

        /// <summary>
        /// The connect layers are used for outbound connections and the accept layers for inbound
        /// ones; each exists once for IPv4 and once for IPv6.
        /// </summary>
        static readonly Guid LayerConnectV4 = new Guid("c38d57d1-05a7-4c33-904f-7fbceee60e82");
        static readonly Guid LayerConnectV6 = new Guid("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
        static readonly Guid LayerAcceptV4 = new Guid("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
        static readonly Guid LayerAcceptV6 = new Guid("a3b42c97-9f04-4672-b87e-cee9c483257f");
        static readonly Guid ConditionAppId = new Guid("d78e1e87-8644-4ea5-9437-d809ecefc971");
        static readonly Guid ConditionRemoteAddress = new Guid("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
        static readonly Guid ConditionRemotePort = new Guid("c35a604d-d22b-4e1a-91b4-68f674ee674b");
        static readonly Guid ConditionFlags = new Guid("632ce23b-5167-435c-86d7-e903684aa80c");

        // The local networks a LAN allowance covers, and DHCP, which goes to the broadcast address.
        static readonly string[] LocalNetworks = { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16", "255.255.255.255/32", "fe80::/10", "fc00::/7" };
        /// <summary>
        /// Added only on the IPv4 layers, and only when allowLocalNetworks is set.
        /// </summary>
        static readonly int[] DhcpPorts = { 67, 68 };

        readonly object gate = new object();
        /// <summary>
        /// Ids returned by FwpmFilterAdd0, in the order added. Dispose deletes each one by id.
        /// </summary>
        readonly List<ulong> filterIds = new List<ulong>();
        /// <summary>
        /// Zero before the session opens, after Dispose, and after a failed Build. Dispose treats
        /// zero as "nothing to undo".
        /// </summary>
        IntPtr engine;
        /// <summary>
        /// A new random key for each guard, so two guards never share a sublayer.
        /// </summary>
        Guid subLayer;

        /// <summary>
        /// Private, so instances come only from Build.
        /// </summary>
        WfpGuard() { }

        internal int FilterCount { get { lock (gate) return filterIds.Count; } }

        /// <summary>Whether a WFP engine session can be opened here; why says what failed.</summary>
        internal static bool CanOpen(out string why)
        {
            // Opens a dynamic session only to prove it works and closes it straight away. No
            // filters are added.
            why = null;
            try
            {
                IntPtr handle;
                uint rc = OpenEngine(true, out handle);
                if (rc != 0)
                {
                    // A nonzero code is shown as eight hex digits; for example, 5 becomes
                    // "0x00000005".
                    why = "FwpmEngineOpen0 failed: 0x" + rc.ToString("X8", CultureInfo.InvariantCulture);
                    return false;
                }
                FwpmEngineClose0(handle);
                return true;
            }
            catch (Exception ex)
            {
                // fwpuclnt.dll is missing off Windows: WFP is simply not usable.
                why = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Blocks connections this machine opens to global unicast IPv6 (2000::/3), the WFP twin
        /// of the firewall's IPv6 leak rule. Null on failure, with the reason in error.
        /// </summary>
        internal static WfpGuard BlockGlobalIpv6(bool dynamicSession, out string error)
        {
            return Build(dynamicSession, "ZenneMex IPv6 leak block", delegate(WfpGuard guard, Allocations memory)
            {
                // One block filter at weight 0 with a single condition. AddressCondition turns
                // "2000::/3" into sixteen address bytes followed by the prefix 3.
                guard.AddFilter(LayerConnectV6, ActionBlock, 0, memory, AddressCondition("2000::/3", memory));
            }, out error);
        }

        /// <summary>
        /// Blocks all traffic in and out except loopback, the given programs, remote ports and
        /// remote addresses (IPv4 or IPv6, bare or CIDR), and with allowLocalNetworks the private
        /// and link-local networks and DHCP. Null on failure, with the reason in error.
        /// </summary>
        internal static WfpGuard BlockAllExcept(IEnumerable<string> programs, IEnumerable<int> remotePorts,
            IEnumerable<string> remoteAddresses, bool allowLocalNetworks, bool dynamicSession, out string error)
        {
            return Build(dynamicSession, "ZenneMex Kill Switch", delegate(WfpGuard guard, Allocations memory)
            {
                // The same set of filters goes on each of the four layers. WFP evaluates the
                // filters in a sublayer from highest weight down, so loopback (15), programs (14),
                // ports (13) and addresses (12) are permitted before the catch-all block at 0 is
                // reached.
                foreach (Guid layer in new[] { LayerConnectV4, LayerAcceptV4, LayerConnectV6, LayerAcceptV6 })
                {
                    bool v6 = layer == LayerConnectV6 || layer == LayerAcceptV6;
                    guard.AddFilter(layer, ActionPermit, 15, memory, Condition(ConditionFlags, MatchFlagsAllSet, TypeUint32, (IntPtr)ConditionFlagIsLoopback));
                    if (programs != null)
                        foreach (string program in programs)
                            if (!string.IsNullOrEmpty(program)) guard.AddFilter(layer, ActionPermit, 14, memory, AppCondition(program, memory));
                    var ports = new List<int>();
                    if (remotePorts != null) ports.AddRange(remotePorts);
                    // The list is rebuilt for every layer. A port given twice gets two filters.
                    if (allowLocalNetworks && !v6) ports.AddRange(DhcpPorts);
                    foreach (int port in ports)
                        guard.AddFilter(layer, ActionPermit, 13, memory, Condition(ConditionRemotePort, MatchEqual, TypeUint16, (IntPtr)port));
                    var addresses = new List<string>();
                    // Built-in local networks come first, then the caller's addresses; both lists
                    // are filtered by family below.
                    if (allowLocalNetworks) addresses.AddRange(LocalNetworks);
                    if (remoteAddresses != null) addresses.AddRange(remoteAddresses);
                    foreach (string address in addresses)
                    {
                        IPAddress ip;
                        int prefix;
                        // Each address goes on the layers of its own family only.
                        if (!TryParseCidr(address, out ip, out prefix) || (ip.AddressFamily == AddressFamily.InterNetworkV6) != v6) continue;
                        guard.AddFilter(layer, ActionPermit, 12, memory, AddressCondition(address, memory));
                    }
                    // No conditions, so it matches everything the higher-weight permits let
                    // through.
                    guard.AddFilter(layer, ActionBlock, 0, memory);
                }
            }, out error);
        }

        /// <summary>
        /// Safe to call more than once, because the engine handle is zero after the first call.
        /// Return codes from the deletes are not checked; the finally block closes the session even
        /// if a delete throws.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (engine == IntPtr.Zero) return;
                try
                {
                    // Filters are deleted first, then the sublayer that holds them.
                    foreach (ulong id in filterIds) FwpmFilterDeleteById0(engine, id);
                    FwpmSubLayerDeleteByKey0(engine, ref subLayer);
                }
                finally
                {
                    filterIds.Clear();
                    FwpmEngineClose0(engine);
                    engine = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// addFilters runs inside the open transaction, so either every filter and the sublayer are
        /// committed together or none are.
        /// </summary>
        static WfpGuard Build(bool dynamicSession, string name, Action<WfpGuard, Allocations> addFilters, out string error)
        {
            error = null;
            var guard = new WfpGuard();
            // Names, condition values and app ids only need to live until the transaction commits.
            var memory = new Allocations();
            bool committed = false;
            try
            {
                // The handle is written straight into the guard so the finally block can close it
                // whichever later step fails.
                Check(OpenEngine(dynamicSession, out guard.engine), "FwpmEngineOpen0");
                Check(FwpmTransactionBegin0(guard.engine, 0), "FwpmTransactionBegin0");
                guard.subLayer = Guid.NewGuid();
                var sublayer = new FWPM_SUBLAYER0
                {
                    subLayerKey = guard.subLayer,
                    displayData = new FWPM_DISPLAY_DATA0 { name = memory.Text(name) },
                    weight = ushort.MaxValue
                };
                Check(FwpmSubLayerAdd0(guard.engine, ref sublayer, IntPtr.Zero), "FwpmSubLayerAdd0");
                // Any exception from AddFilter, AppCondition or AddressCondition ends up in the
                // catch below and becomes error.
                addFilters(guard, memory);
                Check(FwpmTransactionCommit0(guard.engine), "FwpmTransactionCommit0");
                // Set only after the commit succeeds; the finally block uses it to decide whether
                // to tear the session down.
                committed = true;
                return guard;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
            finally
            {
                // Freed on success and on failure alike, before the session is closed.
                memory.Dispose();
                if (!committed && guard.engine != IntPtr.Zero)
                {
                    // Closing the session aborts the open transaction with it.
                    try { FwpmEngineClose0(guard.engine); } catch { }
                    guard.engine = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// A null server name opens the session on the local machine. Every session field except
        /// flags stays zeroed.
        /// </summary>
        static uint OpenEngine(bool dynamicSession, out IntPtr handle)
        {
            var session = new FWPM_SESSION0 { flags = dynamicSession ? SessionFlagDynamic : 0 };
            return FwpmEngineOpen0(null, RpcCAuthnWinnt, IntPtr.Zero, ref session, out handle);
        }

        /// <summary>
        /// Packs the conditions into one contiguous unmanaged array, size bytes apart. On 64-bit
        /// the struct is 40 bytes, so the second condition starts at array+40. The filter id is
        /// kept only once the add succeeds.
        /// </summary>
        void AddFilter(Guid layer, uint action, byte weight, Allocations memory, params FWPM_FILTER_CONDITION0[] conditions)
        {
            int size = Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0));
            IntPtr array = IntPtr.Zero;
            // With no conditions the array pointer stays zero and the count is 0, which is the
            // catch-all block.
            if (conditions.Length > 0)
            {
                array = memory.Alloc(size * conditions.Length);
                for (int i = 0; i < conditions.Length; i++)
                    Marshal.StructureToPtr(conditions[i], new IntPtr(array.ToInt64() + (long)i * size), false);
            }
            var filter = new FWPM_FILTER0
            {
                displayData = new FWPM_DISPLAY_DATA0 { name = memory.Text("ZenneMex") },
                layerKey = layer,
                subLayerKey = subLayer,
                weight = new FWP_VALUE0 { type = TypeUint8, value = (IntPtr)weight },
                numFilterConditions = (uint)conditions.Length,
                filterCondition = array,
                action = new FWPM_ACTION0 { type = action }
            };
            ulong id;
            Check(FwpmFilterAdd0(engine, ref filter, IntPtr.Zero, out id), "FwpmFilterAdd0");
            lock (gate) filterIds.Add(id);
        }

        /// <summary>
        /// Scalar values such as a port or the loopback flag ride in the union itself; addresses
        /// and app ids pass a pointer to memory in Allocations.
        /// </summary>
        static FWPM_FILTER_CONDITION0 Condition(Guid field, uint match, uint type, IntPtr value)
        {
            return new FWPM_FILTER_CONDITION0 { fieldKey = field, matchType = match, conditionValue = new FWP_VALUE0 { type = type, value = value } };
        }

        static FWPM_FILTER_CONDITION0 AppCondition(string program, Allocations memory)
        {
            IntPtr appId;
            Check(FwpmGetAppIdFromFileName0(program, out appId), "FwpmGetAppIdFromFileName0 (" + program + ")");
            // This memory belongs to WFP, so it goes on Owned to be released with FwpmFreeMemory0
            // rather than FreeHGlobal.
            memory.Owned.Add(appId);
            return Condition(ConditionAppId, MatchEqual, TypeByteBlob, appId);
        }

        static FWPM_FILTER_CONDITION0 AddressCondition(string cidr, Allocations memory)
        {
            IPAddress ip;
            int prefix;
            // The FormatException reaches Build, which reports it as error.
            if (!TryParseCidr(cidr, out ip, out prefix)) throw new FormatException("not an address: " + cidr);
            byte[] bytes = ip.GetAddressBytes();
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                // FWP_V4_ADDR_AND_MASK: address and mask, both in host order.
                uint address = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
                // Prefix 0 is handled apart because C# masks a 32-bit shift count to five bits, so
                // a shift by 32 would leave the mask at all ones instead of zero.
                uint mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
                IntPtr v4 = memory.Alloc(8);
                // WriteInt32 uses the machine's own integer order, which keeps the host-order
                // values as they are.
                Marshal.WriteInt32(v4, 0, unchecked((int)address));
                Marshal.WriteInt32(v4, 4, unchecked((int)mask));
                return Condition(ConditionRemoteAddress, MatchEqual, TypeV4AddrMask, v4);
            }
            // FWP_V6_ADDR_AND_MASK: sixteen address bytes, then the prefix length.
            IntPtr v6 = memory.Alloc(17);
            Marshal.Copy(bytes, 0, v6, 16);
            Marshal.WriteByte(v6, 16, (byte)prefix);
            return Condition(ConditionRemoteAddress, MatchEqual, TypeV6AddrMask, v6);
        }

        /// <summary>"a.b.c.d", "a.b.c.d/n", an IPv6 address or "x::/n".</summary>
        static bool TryParseCidr(string text, out IPAddress ip, out int prefix)
        {
            ip = null;
            prefix = 0;
            string value = (text ?? "").Trim();
            int slash = value.IndexOf('/');
            if (!IPAddress.TryParse(slash < 0 ? value : value.Substring(0, slash), out ip)) return false;
            int max = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            prefix = max;
            return slash < 0 || (int.TryParse(value.Substring(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out prefix) && prefix <= max);
        }

        static void Check(uint rc, string call)
        {
            // Every WFP call in the guard routes its code through here, so a failure becomes an
            // exception carrying the call's name.
            if (rc != 0) throw new InvalidOperationException(call + " failed: 0x" + rc.ToString("X8", CultureInfo.InvariantCulture));
        }

        /// <summary>Unmanaged memory handed to WFP calls: ours (HGlobal) and WFP's own (app ids).</summary>
        sealed class Allocations : IDisposable
        {
            /// <summary>
            /// HGlobal blocks from Alloc and Text. Owned holds memory that WFP allocated, such as
            /// app ids.
            /// </summary>
            readonly List<IntPtr> blocks = new List<IntPtr>();
            internal readonly List<IntPtr> Owned = new List<IntPtr>();

            internal IntPtr Alloc(int size)
            {
                IntPtr block = Marshal.AllocHGlobal(size);
                blocks.Add(block);
                return block;
            }

            internal IntPtr Text(string value)
            {
                IntPtr text = Marshal.StringToHGlobalUni(value);
                blocks.Add(text);
                return text;
            }

            public void Dispose()
            {
                foreach (IntPtr block in blocks) Marshal.FreeHGlobal(block);
                blocks.Clear();
                for (int i = 0; i < Owned.Count; i++)
                {
                    IntPtr owned = Owned[i];
                    // A copy is passed by ref so the call can clear it. Errors are swallowed so
                    // one failed free does not stop the rest.
                    try { FwpmFreeMemory0(ref owned); } catch { }
                }
                Owned.Clear();
            }
        }

        /// <summary>
        /// These sequential structs mirror the native layouts; field order and sizes must match
        /// exactly, or WFP reads the wrong bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct FWPM_DISPLAY_DATA0 { public IntPtr name; public IntPtr description; }

        [StructLayout(LayoutKind.Sequential)]
        struct FWP_BYTE_BLOB { public uint size; public IntPtr data; }

        // FWP_VALUE0 and FWP_CONDITION_VALUE0: a type tag and a pointer-sized union.
        [StructLayout(LayoutKind.Sequential)]
        struct FWP_VALUE0 { public uint type; public IntPtr value; }

        /// <summary>
        /// Only flags is set by OpenEngine; zero in the other fields leaves their defaults to WFP.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct FWPM_SESSION0
        {
            public Guid sessionKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public uint txnWaitTimeoutInMSec;
            public uint processId;
            public IntPtr sid;
            public IntPtr username;
            public int kernelMode;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct FWPM_SUBLAYER0
        {
            public Guid subLayerKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public ushort weight;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct FWPM_FILTER_CONDITION0
        {
            public Guid fieldKey;
            public uint matchType;
            public FWP_VALUE0 conditionValue;
        }

        /// <summary>
        /// Only type is filled; filterType stays empty.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct FWPM_ACTION0 { public uint type; public Guid filterType; }

        [StructLayout(LayoutKind.Sequential)]
        struct FWPM_FILTER0
        {
            public Guid filterKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public Guid layerKey;
            public Guid subLayerKey;
            public FWP_VALUE0 weight;
            public uint numFilterConditions;
            public IntPtr filterCondition;
            public FWPM_ACTION0 action;
            // The union of rawContext (UINT64) and providerContextKey (GUID): 16 bytes, 8-aligned.
            public ulong rawContext;
            public ulong providerContextKeyHigh;
            public IntPtr reserved;
            /// <summary>
            /// Not filled in here; the new id comes back through FwpmFilterAdd0's out parameter.
            /// </summary>
            public ulong filterId;
            public FWP_VALUE0 effectiveWeight;
        }

        /// <summary>
        /// Unicode marshalling passes the server name as a wide string.
        /// </summary>
        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        static extern uint FwpmEngineOpen0(string serverName, uint authnService, IntPtr authIdentity, ref FWPM_SESSION0 session, out IntPtr engineHandle);

        [DllImport("fwpuclnt.dll")]
        static extern uint FwpmEngineClose0(IntPtr engineHandle);

        [DllImport("fwpuclnt.dll")]
        static extern uint FwpmTransactionBegin0(IntPtr engineHandle, uint flags);

        [DllImport("fwpuclnt.dll")]
        static extern uint FwpmTransactionCommit0(IntPtr engineHandle);

        [DllImport("fwpuclnt.dll")]
        static extern uint FwpmSubLayerAdd0(IntPtr engineHandle, ref FWPM_SUBLAYER0 subLayer, IntPtr sd);

        [DllImport("fwpuclnt.dll")]
        static extern uint FwpmSubLayerDeleteByKey0(IntPtr engineHandle, ref Guid key);

        [DllImport("fwpuclnt.dll")]
        static extern uint FwpmFilterAdd0(IntPtr engineHandle, ref FWPM_FILTER0 filter, IntPtr sd, out ulong id);

        [DllImport("fwpuclnt.dll")]
        static extern uint FwpmFilterDeleteById0(IntPtr engineHandle, ulong id);

        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        static extern uint FwpmGetAppIdFromFileName0(string fileName, out IntPtr appId);

        /// <summary>
        /// Takes the pointer by ref so the call can reset it.
        /// </summary>
        [DllImport("fwpuclnt.dll")]
        static extern void FwpmFreeMemory0(ref IntPtr p);
    }
}
