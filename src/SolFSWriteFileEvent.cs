namespace SolFS
{
	/// <summary>
	/// Count is passed in alongside the buffer, as in the read callback.
	/// </summary>
	public delegate void SolFSWriteFileEvent(SolFSStorage Sender, uint FileHandle, byte[] buffer, uint Count, ref int Result);
}
