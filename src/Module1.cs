/*
 * Declares native entry points and small helpers that work directly on raw memory layouts:
 * length-prefixed wide and narrow string buffers, critical-section locks, reference counters, GUID
 * comparison, and wrappers that route panel loading and message boxes through MagAppInterface with
 * fixed action codes. A string object holds one int that points at its characters, with a 12-byte
 * header of three ints placed just before them. AllocStringW and AllocStringA build that header,
 * and GetStringWData and GetStringAData step back to it. A RefCounter keeps its count at offset 0
 * and a critical section at offset 4, so InitRefCounted must run before AddRefCounted or
 * ReleaseCounted, and DestroyRefCounted must run after the last use.
 */
using System.Runtime.InteropServices;
using System.Security;
using MagicFrame;
using PubMagic;
using Rocket;
using std;

internal partial class Module1
{
	[SuppressUnmanagedCodeSecurity]
	[DllImport("<Unknown>", CallingConvention = CallingConvention.ThisCall)]
	public unsafe static extern basic_string* ph(basic_string* _0, basic_string* _1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("<Unknown>", CallingConvention = CallingConvention.ThisCall)]
	public unsafe static extern void pi(basic_string* _0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("<Unknown>", CallingConvention = CallingConvention.ThisCall)]
	public unsafe static extern sbyte* pj(basic_string* str);

	[DllImport("<Unknown>", CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern BufferHandle* pk(BufferHandle* _0, BufferHandle* _1);

	[DllImport("<Unknown>", CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern SpanHandle* pl(SpanHandle* _0, SpanHandle* _1);

	[DllImport("<Unknown>", CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* pm(exception* _0);

	[DllImport("<Unknown>", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int MagDeleteCriticalSection(_RTL_CRITICAL_SECTION* section);

	[DllImport("<Unknown>", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int MagInitCriticalSection(_RTL_CRITICAL_SECTION* section);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("<Unknown>", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern uint MagAppInterface(void* hModule, int action, int arg, void* param);

	[DllImport("<Unknown>", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int MagLeaveCriticalSection(_RTL_CRITICAL_SECTION* section);

	[DllImport("<Unknown>", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int MagEnterCriticalSection(_RTL_CRITICAL_SECTION* section);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("<Unknown>", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern void* @new(uint _0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("<Unknown>", CallingConvention = CallingConvention.ThisCall)]
	public unsafe static extern exception* pn(exception* _0, exception* _1);

	internal unsafe static sbyte* GetLogicErrorText(logic_error* p)
	{
		// The message is read from a basic_string placed 12 bytes into the error object, and pj
		// returns its character pointer; GetRuntimeErrorText uses the same offset.
		return pj((basic_string*)((nint)p + 12));
	}

	internal unsafe static sbyte* GetRuntimeErrorText(runtime_error* p)
	{
		return pj((basic_string*)((nint)p + 12));
	}

	internal unsafe static char* GetStringWChars(CMagStringWData* p)
	{
		// Characters begin right after the 12-byte header that AllocStringW writes: a count of 1,
		// then the length stored twice.
		return (char*)((nint)p + 12);
	}

	internal unsafe static CMagStringWData* GetStringWData(CMagStringW* p)
	{
		// The object's first int holds the address of its characters, so subtracting 12 lands on
		// the header.
		return (CMagStringWData*)(*(int*)p - 12);
	}

	/// <summary>
	/// Points the string at _magtmpPchNilW, the same value AllocStringW uses for length zero; no
	/// buffer is released here.
	/// </summary>
	internal unsafe static void ResetStringW(CMagStringW* p)
	{
		*(int*)p = _magtmpPchNilW;
	}

	internal unsafe static int GetStringLengthW(char* lpsz)
	{
		// A null pointer counts as length 0; otherwise lstrlenW counts characters up to the
		// terminator.
		if (lpsz != null)
		{
			return lstrlenW(lpsz);
		}
		return 0;
	}

	internal unsafe static int AllocStringW(CMagStringW* p, int nLen)
	{
		if (nLen != 0)
		{
			// The size covers the 12 header bytes, 2 bytes per character and a 2-byte terminator;
			// for nLen 5 that is 5*2+14 = 24 bytes.
			CMagStringWData* ptr = (CMagStringWData*)po((uint)(nLen * 2 + 14));
			if (ptr == null)
			{
				// On allocation failure this returns 0 and leaves *p untouched.
				return 0;
			}
			*(int*)ptr = 1;
			*(short*)((nint)ptr + 12 + nLen * 2) = 0;
			*(int*)((nint)ptr + 4) = nLen;
			*(int*)((nint)ptr + 8) = nLen;
			*(int*)p = (int)((nint)ptr + 12);
		}
		else
		{
			*(int*)p = _magtmpPchNilW;
		}
		// Returns 1 for any successful call, including length zero, which allocates nothing.
		return 1;
	}

	internal unsafe static sbyte* GetStringAChars(CMagStringAData* p)
	{
		return (sbyte*)((nint)p + 12);
	}

	internal unsafe static CMagStringAData* GetStringAData(CMagStringA* p)
	{
		return (CMagStringAData*)(*(int*)p - 12);
	}

	internal unsafe static void ResetStringA(CMagStringA* p)
	{
		*(int*)p = _magtmpPchNilA;
	}

	internal unsafe static int GetStringLengthA(sbyte* lpsz)
	{
		if (lpsz == null)
		{
			return 0;
		}
		sbyte* end = lpsz;
		// Walks byte by byte to the terminator; for "abc", end advances three times and the result
		// is 3.
		while (*end != 0)
		{
			end++;
		}
		return (int)(end - lpsz);
	}

	internal unsafe static int AllocStringA(CMagStringA* p, int nLen)
	{
		if (nLen != 0)
		{
			// The size covers the 12 header bytes, one byte per character and a terminator; for
			// nLen 5 that is 18 bytes.
			CMagStringAData* ptr = (CMagStringAData*)po((uint)(nLen + 13));
			if (ptr == null)
			{
				return 0;
			}
			*(int*)ptr = 1;
			*(sbyte*)((nint)ptr + 12 + nLen) = 0;
			*(int*)((nint)ptr + 4) = nLen;
			*(int*)((nint)ptr + 8) = nLen;
			*(int*)p = (int)((nint)ptr + 12);
		}
		else
		{
			*(int*)p = _magtmpPchNilA;
		}
		return 1;
	}

	internal unsafe static MagPanel* LoadAuiPanelA(HINSTANCE__* hModule, sbyte* pszAuiPath, sbyte* pszAuifilename)
	{
		// The path travels in the integer argument and the file name in param; LoadAuiPanelW
		// differs only in using action code 18 and wide strings.
		return (MagPanel*)MagAppInterface(hModule, 13, (int)pszAuiPath, pszAuifilename);
	}

	internal unsafe static MagPanel* LoadAuiPanelW(HINSTANCE__* hModule, char* pszAuiPath, char* pszAuifilename)
	{
		return (MagPanel*)MagAppInterface(hModule, 18, (int)pszAuiPath, pszAuifilename);
	}

	internal unsafe static int ShowMessageBoxA(MagicMessageBoxParam2A* pParam)
	{
		// No module handle or integer argument is passed; ShowMessageBoxW differs only in using
		// action code 20.
		return (int)MagAppInterface(null, 19, 0, pParam);
	}

	internal unsafe static int ShowMessageBoxW(MagicMessageBoxParam2W* pParam)
	{
		return (int)MagAppInterface(null, 20, 0, pParam);
	}

	internal unsafe static int GuidsEqual(RCT_GUID* guidOne, RCT_GUID* guidOther)
	{
		// Compares the two 16-byte values as four ints at offsets 0, 4, 8 and 12, stopping at the
		// first mismatch; the result is 1 only when all four match.
		return (*(int*)guidOne == *(int*)guidOther && *(int*)((nint)guidOne + 4) == *(int*)((nint)guidOther + 4) && *(int*)((nint)guidOne + 8) == *(int*)((nint)guidOther + 8) && *(int*)((nint)guidOne + 12) == *(int*)((nint)guidOther + 12)) ? 1 : 0;
	}

	internal unsafe static CRctLock* InitLock(CRctLock* p)
	{
		// The start of the lock is used as a critical section, so InitLock must precede EnterLock
		// and LeaveLock, and DestroyLock must follow them.
		MagInitCriticalSection((_RTL_CRITICAL_SECTION*)p);
		return p;
	}

	internal unsafe static void DestroyLock(CRctLock* p)
	{
		MagDeleteCriticalSection((_RTL_CRITICAL_SECTION*)p);
	}

	internal unsafe static void EnterLock(CRctLock* p)
	{
		MagEnterCriticalSection((_RTL_CRITICAL_SECTION*)p);
	}

	internal unsafe static void LeaveLock(CRctLock* p)
	{
		MagLeaveCriticalSection((_RTL_CRITICAL_SECTION*)p);
	}

	internal unsafe static uint AddRefUnknown(CRctUnknown* p)
	{
		// The counter sits 4 bytes into the object with its critical section 4 bytes after that,
		// which is the same layout AddRefCounted uses.
		RefCounter* counter = (RefCounter*)((nint)p + 4);
		_RTL_CRITICAL_SECTION* section = (_RTL_CRITICAL_SECTION*)((nint)counter + 4);
		MagEnterCriticalSection(section);
		*(int*)counter = *(int*)counter + 1;
		// The count is read while the lock is still held, so the returned value is the one this
		// call produced even if other threads increment it at the same time.
		int result = *(int*)counter;
		MagLeaveCriticalSection(section);
		return (uint)result;
	}

	internal unsafe static int QueryUnknownInterface(CRctUnknown* p, RCT_GUID* riid, void** ppvObject)
	{
		// Returns a fixed code whatever riid is, and never writes ppvObject.
		return -2130706431;
	}

	internal unsafe static void DestroyRefCounted(RefCounter* p)
	{
		MagDeleteCriticalSection((_RTL_CRITICAL_SECTION*)((nint)p + 4));
	}

	internal static int MyDllCanUnloadNow()
	{
		return -2130706431;
	}

	internal unsafe static RefCounter* InitRefCounted(RefCounter* p)
	{
		*(int*)p = 0;
		// The count starts at 0, so the first AddRefCounted returns 1.
		MagInitCriticalSection((_RTL_CRITICAL_SECTION*)((nint)p + 4));
		return p;
	}

	internal unsafe static uint AddRefCounted(RefCounter* p)
	{
		_RTL_CRITICAL_SECTION* section = (_RTL_CRITICAL_SECTION*)((nint)p + 4);
		MagEnterCriticalSection(section);
		*(int*)p = *(int*)p + 1;
		int result = *(int*)p;
		MagLeaveCriticalSection(section);
		return (uint)result;
	}

	internal unsafe static uint ReleaseCounted(RefCounter* p)
	{
		_RTL_CRITICAL_SECTION* section = (_RTL_CRITICAL_SECTION*)((nint)p + 4);
		MagEnterCriticalSection(section);
		*(int*)p = *(int*)p - 1;
		int result = *(int*)p;
		MagLeaveCriticalSection(section);
		return (uint)result;
	}

	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll")]
	public unsafe static extern int InterlockedDecrement(int* _0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("<Unknown>", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern void* po(uint size);

	[DllImport("kernel32.dll")]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int InterlockedIncrement(int* _0);

	[DllImport("kernel32.dll")]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int lstrlenW(char* lpsz);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("<Unknown>", CallingConvention = CallingConvention.ThisCall)]
	public unsafe static extern void pp(exception* _0);

	[DllImport("<Unknown>", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void pq(void* _0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("<Unknown>", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern void delete(void* _0);
}
