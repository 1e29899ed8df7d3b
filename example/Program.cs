/*
 * Runs the library calls on three command-line arguments (text, panel folder, panel file) and
 * prints one result line per call, returning 1 when arguments are missing and 0 otherwise. CopyW
 * and CopyA put the text into library strings and return pointers to their characters. Those
 * pointers stay on the first blocks after the resets, and the error objects and message boxes
 * later read them, so the order of steps matters. Native structs are stack locals filled by raw
 * pointer writes at the offsets their layouts describe.
 */
using System;
using System.Text;
using EasyshareWrapper;
using MagicFrame;
using Rocket;
using std;

// Does the part of the program that loads the library: runs each job on the user's input.
if (args.Length < 3)
{
	Console.WriteLine("usage: dotnet run --project example -- <text> <panel-folder> <panel-file>");
	return 1;
}
unsafe
{
	string text = args[0], folder = args[1], file = args[2];
	Console.WriteLine($"platform: both calls give the same: {PlatformSingleton.Instance() == PlatformSingleton.Instance()}");

	CMagStringW w;
	CMagStringA a;
	// Both copies come from the same argument: wide holds UTF-16 units and narrow holds UTF-8
	// bytes.
	char* wide = CopyW(&w, text);
	sbyte* narrow = CopyA(&a, text);
	Console.WriteLine($"wide string: length {Module1.GetStringLengthW(wide)}, text \"{new string(wide)}\"");
	Console.WriteLine($"narrow string: length {Module1.GetStringLengthA(narrow)} bytes, text \"{new string(narrow)}\"");
	Module1.ResetStringW(&w);
	Module1.ResetStringA(&a);
	// Lengths after the reset are read through each handle's current header, not through wide and
	// narrow, which still point at the earlier blocks.
	Console.WriteLine($"after reset: wide length {Module1.GetStringLengthW(Module1.GetStringWChars(Module1.GetStringWData(&w)))}, narrow length {Module1.GetStringLengthA(Module1.GetStringAChars(Module1.GetStringAData(&a)))}");

	// The std::string at offset 12 points at the text; the old block stays after the reset.
	logic_error logic;
	runtime_error runtime;
	*(sbyte**)((nint)(&logic) + 12) = narrow;
	*(sbyte**)((nint)(&runtime) + 12) = narrow;
	Console.WriteLine($"logic_error: \"{new string(Module1.GetLogicErrorText(&logic))}\", runtime_error: \"{new string(Module1.GetRuntimeErrorText(&runtime))}\"");

	Guid one = Guid.NewGuid(), another = Guid.NewGuid();
	Console.WriteLine($"GuidsEqual: with itself {Module1.GuidsEqual((RCT_GUID*)&one, (RCT_GUID*)&one)}, with another {Module1.GuidsEqual((RCT_GUID*)&one, (RCT_GUID*)&another)}");

	CRctLock l;
	// EnterLock takes the pointer that InitLock returns, and LeaveLock and DestroyLock follow in
	// that order.
	Module1.EnterLock(Module1.InitLock(&l));
	Module1.LeaveLock(&l);
	Module1.DestroyLock(&l);
	Console.WriteLine("lock: entered and left");
	RefCounter counter;
	Module1.InitRefCounted(&counter);
	// Interpolation holes run left to right, so a fresh counter prints up 1, up 2, down 1.
	Console.WriteLine($"reference count: up {Module1.AddRefCounted(&counter)}, up {Module1.AddRefCounted(&counter)}, down {Module1.ReleaseCounted(&counter)}");
	Module1.DestroyRefCounted(&counter);
	CRctUnknown unknown;
	// A CRctUnknown keeps its counter at +4, so that part is set up as a RefCounter before
	// AddRefUnknown, which then prints 1.
	Module1.InitRefCounted((RefCounter*)((nint)(&unknown) + 4));
	Console.WriteLine($"AddRefUnknown: {Module1.AddRefUnknown(&unknown)}");

	// The folder lives in a CMagString from the library, since its pointer travels in an int.
	CMagStringA folderA;
	CMagStringW folderW;
	// The narrow file name gets an explicit NUL in its UTF-8 bytes, while a pinned string already
	// ends with one.
	fixed (byte* fileA = Encoding.UTF8.GetBytes(file + "\0"))
	fixed (char* fileW = file)
	{
		// A non-null panel pointer counts as loaded.
		Console.WriteLine($"LoadAuiPanelA: {(Module1.LoadAuiPanelA(null, CopyA(&folderA, folder), (sbyte*)fileA) != null ? "loaded" : "not found")}");
		Console.WriteLine($"LoadAuiPanelW: {(Module1.LoadAuiPanelW(null, CopyW(&folderW, folder), fileW) != null ? "loaded" : "not found")}");
	}

	MagicMessageBoxParam2A boxA;
	MagicMessageBoxParam2W boxW;
	*(sbyte**)&boxA = narrow;
	*(char**)&boxW = wide;
	Console.WriteLine($"ShowMessageBoxA: button {Module1.ShowMessageBoxA(&boxA)}");
	Console.WriteLine($"ShowMessageBoxW: button {Module1.ShowMessageBoxW(&boxW)}");

	void* unused;
	// unused only gives QueryUnknownInterface somewhere to write, and its value is never read.
	Console.WriteLine($"QueryUnknownInterface: {Module1.QueryUnknownInterface(&unknown, (RCT_GUID*)&one, &unused)}, MyDllCanUnloadNow: {Module1.MyDllCanUnloadNow()}");
}
return 0;

// Allocates text.Length UTF-16 units in s and copies the text into them without adding a
// terminator, then returns the character pointer of the block s holds now.
static unsafe char* CopyW(CMagStringW* s, string text)
{
	Module1.AllocStringW(s, text.Length);
	char* chars = Module1.GetStringWChars(Module1.GetStringWData(s));
	text.CopyTo(new Span<char>(chars, text.Length));
	return chars;
}

// The string is sized in UTF-8 bytes, not chars, so "héllo" takes 6.
static unsafe sbyte* CopyA(CMagStringA* s, string text)
{
	byte[] bytes = Encoding.UTF8.GetBytes(text);
	Module1.AllocStringA(s, bytes.Length);
	sbyte* chars = Module1.GetStringAChars(Module1.GetStringAData(s));
	bytes.CopyTo(new Span<byte>(chars, bytes.Length));
	return chars;
}
