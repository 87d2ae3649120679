/*
 * Stand-in for the FTDI USB device wrapper (FTD2XX_NET.FTDI). There is no USB device here: the
 * "device" is a file named by the environment variable ERC_FTDI_OUTPUT. Opening succeeds when the
 * variable is set (the file is created or appended to); every Write appends the bytes to that file,
 * so the frames sent to a DMX interface can be read back. Without the variable no device is found.
 */
namespace FTD2XX_NET;

public class FTDI
{
  public const string OutputVariable = "ERC_FTDI_OUTPUT";

  public enum FT_STATUS
  {
    FT_OK = 0,
    FT_DEVICE_NOT_FOUND = 2,
    FT_DEVICE_NOT_OPENED = 3,
    FT_IO_ERROR = 4,
  }

  private FileStream? _output;

  public bool IsOpen => _output != null;

  /// <summary>Only index 0 exists, and only when ERC_FTDI_OUTPUT names a file.</summary>
  public FT_STATUS OpenByIndex(uint index)
  {
    var path = Environment.GetEnvironmentVariable(OutputVariable);
    if (index != 0 || string.IsNullOrEmpty(path))
    {
      return FT_STATUS.FT_DEVICE_NOT_FOUND;
    }
    if (_output != null)
    {
      return FT_STATUS.FT_OK;
    }
    try
    {
      _output = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
      return FT_STATUS.FT_OK;
    }
    catch (IOException)
    {
      return FT_STATUS.FT_DEVICE_NOT_OPENED;
    }
  }

  public FT_STATUS Close()
  {
    _output?.Dispose();
    _output = null;
    return FT_STATUS.FT_OK;
  }

  /// <summary>Writes the first numBytesToWrite bytes and reports how many were written.</summary>
  public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
  {
    numBytesWritten = 0;
    if (_output == null)
    {
      return FT_STATUS.FT_DEVICE_NOT_OPENED;
    }
    try
    {
      _output.Write(dataBuffer, 0, numBytesToWrite);
      _output.Flush();
      numBytesWritten = (uint)numBytesToWrite;
      return FT_STATUS.FT_OK;
    }
    catch (IOException)
    {
      return FT_STATUS.FT_IO_ERROR;
    }
  }
}
