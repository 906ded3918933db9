using Microsoft.VisualBasic.FileIO;

namespace WelviLin.Desktop.Core;

/// <summary>Sends one file to the Recycle Bin.</summary>
public interface IFileRecycler
{
    void Recycle(string path);
}

/// <summary>
/// <see cref="IFileRecycler"/> over the Windows Recycle Bin: the file
/// can be restored from there. Throws when Windows refuses.
/// </summary>
public sealed class SystemFileRecycler : IFileRecycler
{
    public void Recycle(string path) =>
        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
}
