using System.IO;

partial class CDotNetMovie
{
    /// <summary>
    /// Deletes the pending frame images and forgets them.
    /// </summary>
    public virtual void CancelMovie()
    {
        foreach (string filename in m_listImageFilename)
            File.Delete(filename);
        m_listImageFilename.Clear();
        m_listImageFrame.Clear();
    }
}
