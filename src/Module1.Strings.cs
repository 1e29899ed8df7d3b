using System;

internal partial class Module1
{
	// The characters of the shared empty strings. Each block comes once from po, so its address fits
	// the int that a handle holds.
	internal static readonly int _magtmpPchNilW = AllocNilString(2);

	internal static readonly int _magtmpPchNilA = AllocNilString(1);

	internal unsafe static int AllocNilString(int terminatorSize)
	{
		// A 12-byte header with length 0, then a zero terminator.
		byte* ptr = (byte*)po((uint)(12 + terminatorSize));
		new Span<byte>(ptr, 12 + terminatorSize).Clear();
		return (int)((nint)ptr + 12);
	}
}
