namespace FendaLin.Basic.Classic
{
  /// <summary>
  /// One parsed menu definition ("cmdid,shortcut[,bitmapid]:text[\ndescription]"), filled by
  /// BasicIdeToolStripMenuItem.getMenuInfo and read by its constructor.
  /// </summary>
  internal struct BasicIdeMenuItemInfoStruct
  {
    public CommandConstants cmdid;
    public int shortcut;
    public int bitmapid;
    public string text;
    public string description;
  }
}
