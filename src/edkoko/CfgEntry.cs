namespace edkoko
{
  /// <summary>
  /// The settings in edkoko.ini. CfgEntryExt.GetKey gives each entry's key.
  /// </summary>
  internal enum CfgEntry
  {
    AppCmd,
    WinCls,
    WinFindCount,
    WinFindSleep,
    TcpPortMin,
    TcpPortMax,
    MaxHeapSize
  }
}
