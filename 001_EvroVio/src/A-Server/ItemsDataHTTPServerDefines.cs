namespace EvroVio
{
  /// <summary>
  /// Summary description for ItemsDataHTTPServerDefines.
  /// </summary>
  internal class ItemsDataHTTPServerDefines
  {
    /// <summary>
    /// Together these mark a block of 100 error codes anchored at -1000.
    /// </summary>
    public const int MESSAGE_ERROR_PROGRESS_BASE = -1000;
    public const int MESSAGE_ERROR_PROGRESS_RANGE = 100;

    public ItemsDataHTTPServerDefines()
    {
    }
  }
}
