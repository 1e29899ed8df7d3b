/*
 * Checks Module1 and PlatformSingleton through stack-allocated native-layout structs passed by
 * pointer. Wide and Narrow allocate and fill library strings and assert that the allocation
 * returned 1. The tests then read the 12-byte header directly to check lengths. RunAtOnce releases
 * several threads together through a barrier, and the singleton and reference-count race tests use
 * it. Other tests pin return codes such as 1 for success, 0 for a failed allocation or unequal
 * GUIDs, and Failure for the COM answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EasyshareWrapper;
using MagicFrame;
using Rocket;
using std;
using Xunit;

public unsafe class LibraryTests
{
	// The code that QueryUnknownInterface and MyDllCanUnloadNow return.
	private const int Failure = -2130706431;

	// The length field of a string's 12-byte header.
	private static int Length(void* data) => ((int*)data)[1];

	/// <summary>
	/// The length passed is in UTF-16 units, so "hello" allocates 5.
	/// </summary>
	private static char* Wide(CMagStringW* s, string text)
	{
		Assert.Equal(1, Module1.AllocStringW(s, text.Length));
		char* chars = Module1.GetStringWChars(Module1.GetStringWData(s));
		text.CopyTo(new Span<char>(chars, text.Length));
		return chars;
	}

	/// <summary>
	/// The allocation is sized in UTF-8 bytes, so non-ASCII text takes more than its char count.
	/// </summary>
	private static sbyte* Narrow(CMagStringA* s, string text)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(text);
		Assert.Equal(1, Module1.AllocStringA(s, bytes.Length));
		sbyte* chars = Module1.GetStringAChars(Module1.GetStringAData(s));
		bytes.CopyTo(new Span<byte>(chars, bytes.Length));
		return chars;
	}

	// Runs body on that many threads, released together.
	private static void RunAtOnce(int count, Action body)
	{
		// Each thread waits at the barrier until all count threads arrive, so the bodies start
		// nearly together.
		using var start = new Barrier(count);
		// ToList fixes one set of Thread objects, so the threads that Start runs are the same ones
		// that Join waits for.
		var threads = Enumerable.Range(0, count).Select(_ => new Thread(() => { start.SignalAndWait(); body(); })).ToList();
		threads.ForEach(t => t.Start());
		threads.ForEach(t => t.Join());
	}

	[Fact]
	public void InstanceGivesOnePlatformToManyThreads()
	{
		var platforms = new System.Collections.Concurrent.ConcurrentBag<object>();
		// Sixteen threads race on the first call to Instance.
		RunAtOnce(16, () => platforms.Add(PlatformSingleton.Instance()));
		Assert.NotNull(PlatformSingleton.Instance());
		// Same checks reference identity, so every thread got the one object.
		Assert.All(platforms, p => Assert.Same(PlatformSingleton.Instance(), p));
	}

	[Fact]
	public void WideStringHoldsItsText()
	{
		CMagStringW s;
		char* chars = Wide(&s, "hello");
		Assert.Equal(5, Length(Module1.GetStringWData(&s)));
		Assert.Equal(5, Module1.GetStringLengthW(chars));
		Assert.Equal("hello", new string(chars));
		Module1.ResetStringW(&s);
		Assert.Equal(0, Length(Module1.GetStringWData(&s)));
	}

	[Fact]
	public void NarrowStringCountsBytes()
	{
		CMagStringA s;
		sbyte* chars = Narrow(&s, "héllo");
		// é is two UTF-8 bytes, so "héllo" has length 6.
		Assert.Equal(6, Length(Module1.GetStringAData(&s)));
		Assert.Equal(6, Module1.GetStringLengthA(chars));
		Assert.Equal("héllo", new string(chars));
		Module1.ResetStringA(&s);
		Assert.Equal(0, Length(Module1.GetStringAData(&s)));
	}

	[Fact]
	public void FailedAllocationReturnsZeroAndKeepsTheHandle()
	{
		CMagStringW w;
		CMagStringA a;
		*(int*)&w = 1234;
		*(int*)&a = 5678;
		// More than the heap holds.
		Assert.Equal(0, Module1.AllocStringW(&w, 1 << 28));
		Assert.Equal(0, Module1.AllocStringA(&a, 1 << 28));
		Assert.Equal(1234, *(int*)&w);
		Assert.Equal(5678, *(int*)&a);
	}

	[Fact]
	public void EmptyStringsShareTheNilStringAndNullHasLengthZero()
	{
		CMagStringW w;
		CMagStringA a;
		Assert.Equal(1, Module1.AllocStringW(&w, 0));
		Assert.Equal(1, Module1.AllocStringA(&a, 0));
		// A zero-length allocation points the handle at the shared nil characters instead of a new
		// block.
		Assert.Equal(Module1._magtmpPchNilW, *(int*)&w);
		Assert.Equal(Module1._magtmpPchNilA, *(int*)&a);
		Assert.Equal("", new string(Module1.GetStringWChars(Module1.GetStringWData(&w))));
		Assert.Equal("", new string(Module1.GetStringAChars(Module1.GetStringAData(&a))));
		Assert.Equal(0, Module1.GetStringLengthW(null));
		Assert.Equal(0, Module1.GetStringLengthA(null));
	}

	// Loads file from folder through both forms; the folder lives in memory from po, since its
	// pointer travels in an int.
	private static bool[] LoadPanel(string folder, string file)
	{
		CMagStringA a;
		CMagStringW w;
		sbyte* folderA = Narrow(&a, folder);
		char* folderW = Wide(&w, folder);
		fixed (byte* fileA = Encoding.UTF8.GetBytes(file + "\0"))
		fixed (char* fileW = file)
		{
			// The results come in the order [narrow, wide].
			return [Module1.LoadAuiPanelA(null, folderA, (sbyte*)fileA) != null, Module1.LoadAuiPanelW(null, folderW, fileW) != null];
		}
	}

	[Fact]
	public void PanelLoadsFromItsFolder()
	{
		string folder = Directory.CreateTempSubdirectory().FullName;
		// An empty file is enough for the panel to count as found.
		File.WriteAllText(Path.Combine(folder, "main.aui"), "");
		Assert.Equal([true, true], LoadPanel(folder, "main.aui"));
	}

	[Fact]
	public void MissingPanelFileGivesNull()
	{
		Assert.Equal([false, false], LoadPanel(Directory.CreateTempSubdirectory().FullName, "none.aui"));
	}

	[Fact]
	public void MessageBoxReturnsTheButton()
	{
		CMagStringA a;
		CMagStringW w;
		MagicMessageBoxParam2A pa;
		MagicMessageBoxParam2W pw;
		*(sbyte**)&pa = Narrow(&a, "narrow message");
		*(char**)&pw = Wide(&w, "wide message");
		Assert.Equal(1, Module1.ShowMessageBoxA(&pa));
		Assert.Equal(1, Module1.ShowMessageBoxW(&pw));
	}

	[Fact]
	public void GuidsEqualComparesAllSixteenBytes()
	{
		// Assigning a Guid copies all 16 bytes, so the two start equal.
		Guid one = Guid.NewGuid(), other = one;
		Assert.Equal(1, Module1.GuidsEqual((RCT_GUID*)&one, (RCT_GUID*)&other));
		((byte*)&other)[15] ^= 1;
		// Only the last byte differs, so this result shows the comparison reaches byte 15.
		Assert.Equal(0, Module1.GuidsEqual((RCT_GUID*)&one, (RCT_GUID*)&other));
	}

	[Fact]
	public void LockMakesASecondThreadWait()
	{
		CRctLock l;
		CRctLock* p = Module1.InitLock(&l);
		Module1.EnterLock(p);
		int entered = 0;
		var other = new Thread(() => { Module1.EnterLock(p); Volatile.Write(ref entered, 1); Module1.LeaveLock(p); });
		other.Start();
		// The other thread gets 200 ms to enter, and entered still at 0 shows it is blocked.
		Thread.Sleep(200);
		Assert.Equal(0, Volatile.Read(ref entered));
		Module1.LeaveLock(p);
		// Join waits until the other thread has entered and left the lock, so the later checks see
		// its write.
		other.Join();
		Assert.Equal(1, entered);
		Module1.DestroyLock(p);
	}

	[Fact]
	public void CountsReturnTheCountTheyProduced()
	{
		RefCounter c;
		RefCounter* p = Module1.InitRefCounted(&c);
		// A fresh counter starts at 0, so each call returns the new count: 1, 2, then 1.
		Assert.Equal(1u, Module1.AddRefCounted(p));
		Assert.Equal(2u, Module1.AddRefCounted(p));
		Assert.Equal(1u, Module1.ReleaseCounted(p));
		Module1.DestroyRefCounted(p);
		CRctUnknown u;
		// The counter of a CRctUnknown sits at +4, which is why it is set up at that offset.
		Module1.InitRefCounted((RefCounter*)((nint)(&u) + 4));
		Assert.Equal(1u, Module1.AddRefUnknown(&u));
		Assert.Equal(2u, Module1.AddRefUnknown(&u));
	}

	[Fact]
	public void AddRefFromTwoThreadsCountsEveryCall()
	{
		RefCounter c;
		RefCounter* p = Module1.InitRefCounted(&c);
		RunAtOnce(2, () =>
		{
			for (int i = 0; i < 1000000; i++)
			{
				Module1.AddRefCounted(p);
			}
		});
		// Two threads making 1,000,000 calls each give 2,000,000, so this last call must return
		// 2,000,001, and any lost update would make it less.
		Assert.Equal(2000001u, Module1.AddRefCounted(p));
	}

	[Fact]
	public void ErrorTextsAreTheirMessages()
	{
		logic_error logic;
		runtime_error runtime;
		// Each literal carries its own NUL, so the text the pointer reaches ends where the message
		// does.
		fixed (byte* logicText = "bad index\0"u8, runtimeText = "no disk\0"u8)
		{
			// The std::string at offset 12 points at its text.
			*(byte**)((nint)(&logic) + 12) = logicText;
			*(byte**)((nint)(&runtime) + 12) = runtimeText;
			Assert.Equal("bad index", new string(Module1.GetLogicErrorText(&logic)));
			Assert.Equal("no disk", new string(Module1.GetRuntimeErrorText(&runtime)));
		}
	}

	[Fact]
	public void ComAnswersReturnTheirCodes()
	{
		// The 7 acts as a sentinel that shows whether the failing call wrote through the pointer.
		void* untouched = (void*)7;
		Assert.Equal(Failure, Module1.QueryUnknownInterface(null, null, &untouched));
		Assert.Equal(7, (nint)untouched);
		Assert.Equal(Failure, Module1.MyDllCanUnloadNow());
	}
}
