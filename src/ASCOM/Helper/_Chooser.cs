/*
 * Declares a COM interface whose Choose method takes and returns driver ID strings, marshalled as
 * BSTRs.
 */
using System.Runtime.InteropServices;

namespace ASCOM.Helper
{
	[ComImport]
	[Guid("AFCA6983-B844-41E4-8024-2D7F9BCEBA8C")]
	public interface _Chooser
	{
		[DispId(1610809346)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string Choose([In] [MarshalAs(UnmanagedType.BStr)] string CurrentDriverID = "");
	}
}
