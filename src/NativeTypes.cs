using System.Runtime.InteropServices;

// The native types Module1 passes by pointer, sized to the 32-bit layout that Module1 reads.

namespace std
{
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct exception
	{
	}

	// The message's std::string follows the 12-byte exception.
	[StructLayout(LayoutKind.Sequential, Size = 20)]
	internal struct logic_error
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 20)]
	internal struct runtime_error
	{
	}

	// A std::string: a pointer to its NUL-terminated text at its start, as pj reads it.
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct basic_string
	{
	}
}

namespace MagicFrame
{
	// The handle: a 32-bit pointer to the characters.
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CMagStringW
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CMagStringA
	{
	}

	// The header before the characters: ref count, length, capacity.
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct CMagStringWData
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct CMagStringAData
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	internal struct MagPanel
	{
	}

	// A pointer to the message text leads the block.
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct MagicMessageBoxParam2A
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct MagicMessageBoxParam2W
	{
	}
}

namespace PubMagic
{
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	internal struct BufferHandle
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	internal struct SpanHandle
	{
	}
}

namespace Rocket
{
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct RCT_GUID
	{
	}

	// A critical section.
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal struct CRctLock
	{
	}

	// The count, then its critical section at +4.
	[StructLayout(LayoutKind.Sequential, Size = 28)]
	internal struct RefCounter
	{
	}

	// The count at +4, its critical section at +8.
	[StructLayout(LayoutKind.Sequential, Size = 32)]
	internal struct CRctUnknown
	{
	}
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HINSTANCE__
{
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct _RTL_CRITICAL_SECTION
{
}
