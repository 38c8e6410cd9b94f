/*
 * Callback signature for reporting progress as Progress of Total, with Stop honoured only if
 * CanStop.
 */
using System.Runtime.InteropServices;

namespace SolFS
{
	public delegate void SolFSProgressEvent(SolFSStorage Sender, uint Operation, uint Progress, uint Total, [MarshalAs(UnmanagedType.U1)] bool CanStop, ref bool Stop);
}
