namespace SolFS
{
	/// <summary>
	/// Valid and Result are separate outputs of the handler.
	/// </summary>
	public delegate void SolFSValidateHashEvent(SolFSStorage Sender, byte[] buffer, byte[] hashBuffer, ref bool Valid, ref int Result);
}
