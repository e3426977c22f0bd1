/*
 * Declares, for COM interop, the Windows Firewall interfaces and enums used to ask whether a port
 * is allowed and to add rules through a policy's rule collection. Each interface is marked
 * ComImport and TypeIdentifier with its GUID, so its member signatures, DispIds and marshaling
 * attributes must match the firewall type library. Enum values are passed straight through to the
 * COM calls, so their numbers matter, not their names.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
  [Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
  [TypeIdentifier]
  [ComImport]
  public interface INetFwMgr
  {
    /// <summary>
    /// The two out values arrive as VARIANTs, hence UnmanagedType.Struct, so callers get boxed
    /// objects that they must unbox.
    /// </summary>
    [DispId(4)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    void IsPortAllowed([In, MarshalAs(UnmanagedType.BStr)] string imageFileName, [In] NET_FW_IP_VERSION_ IpVersion, [In] int portNumber, [In, MarshalAs(UnmanagedType.BStr)] string localAddress, [In] NET_FW_IP_PROTOCOL_ ipProtocol, [MarshalAs(UnmanagedType.Struct)] out object allowed, [MarshalAs(UnmanagedType.Struct)] out object restricted);
  }

  [Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
  [TypeIdentifier]
  [ComImport]
  public interface INetFwPolicy2
  {
    /// <summary>
    /// Rules is the way to reach INetFwRules.Add for registering a new rule.
    /// </summary>
    [DispId(7)]
    INetFwRules Rules { [DispId(7), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
  }

  /// <summary>
  /// Protocol is typed as int, so a NET_FW_IP_PROTOCOL_ value must be cast before it is assigned.
  /// </summary>
  [Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
  [TypeIdentifier]
  [ComImport]
  public interface INetFwRule
  {
    [DispId(1)]
    string Name { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(2)]
    string Description { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(5)]
    int Protocol { [DispId(5), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(5), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

    /// <summary>
    /// LocalPorts is a string, so a port is passed as text such as "30718" rather than as a number.
    /// </summary>
    [DispId(6)]
    string LocalPorts { [DispId(6), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(6), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(11)]
    NET_FW_RULE_DIRECTION_ Direction { [DispId(11), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(11), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

    [DispId(13)]
    string InterfaceTypes { [DispId(13), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(13), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(14)]
    bool Enabled { [DispId(14), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(14), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

    [DispId(18)]
    NET_FW_ACTION_ Action { [DispId(18), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(18), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
  }

  [Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
  [TypeIdentifier]
  [ComImport]
  public interface INetFwRules : IEnumerable
  {
    [DispId(2)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwRule rule);
  }

  /// <summary>
  /// Values start at 0 in declaration order, so BLOCK is 0 and ALLOW is 1; reordering would change
  /// what reaches the COM call.
  /// </summary>
  [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_ACTION_")]
  public enum NET_FW_ACTION_
  {
    NET_FW_ACTION_BLOCK,
    NET_FW_ACTION_ALLOW,
    NET_FW_ACTION_MAX,
  }

  [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_IP_PROTOCOL_")]
  public enum NET_FW_IP_PROTOCOL_
  {
    /// <summary>
    /// 6 and 17 are the IP protocol numbers for TCP and UDP; 256 lies outside the 0 to 255 protocol
    /// range, so it cannot collide with a real protocol.
    /// </summary>
    NET_FW_IP_PROTOCOL_TCP = 6,
    NET_FW_IP_PROTOCOL_UDP = 17,
    NET_FW_IP_PROTOCOL_ANY = 256,
  }

  [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_IP_VERSION_")]
  public enum NET_FW_IP_VERSION_
  {
    /// <summary>
    /// Implicit values run from 0 to 3 in this order.
    /// </summary>
    NET_FW_IP_VERSION_V4,
    NET_FW_IP_VERSION_V6,
    NET_FW_IP_VERSION_ANY,
    NET_FW_IP_VERSION_MAX,
  }

  [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_RULE_DIRECTION_")]
  public enum NET_FW_RULE_DIRECTION_
  {
    /// <summary>
    /// Directions start at 1, so a default zero value names no direction.
    /// </summary>
    NET_FW_RULE_DIR_IN = 1,
    NET_FW_RULE_DIR_OUT = 2,
    NET_FW_RULE_DIR_MAX = 3,
  }
}
