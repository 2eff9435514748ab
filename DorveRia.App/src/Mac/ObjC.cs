/*
 * Wraps the Objective-C runtime: selectors and classes are looked up once and cached under locks,
 * and the typed objc_msgSend overloads fix each call's native signature through their parameter
 * lists. Helpers build and read NSString, NSData, NSArray, NSNumber and NSError values on top of
 * Send. Objects made by convenience constructors come back autoreleased, so callers keep them with
 * Retained or use them inside an autorelease pool. Framework constants are read through their
 * exported pointers. MakeClass and MakeBlock let native code call managed static functions,
 * through a registered NSObject subclass or a global block that lives for the whole process.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ObjectiveC;

namespace DorveRia.App.Mac;

/// <summary>
/// The thin Objective-C runtime layer the macOS code talks through — plus the
/// last resort crash handler.
/// </summary>
internal static class ObjC
{
    // libobjc carries the class machinery.
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// Also the home of libdispatch: Gcd binds its functions from here, and MakeBlock looks up the
    /// global block class in it.
    /// </summary>
    public const string LibSystem = "/usr/lib/libSystem.dylib";

    public const string Foundation = "/System/Library/Frameworks/Foundation.framework/Foundation";

    public const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    private static Action<string>? _log;

    /// <summary>
    /// Name-to-selector cache filled on first use by Sel and never emptied, so each name costs one
    /// native call.
    /// </summary>
    private static readonly Dictionary<string, nint> Selectors = new(StringComparer.Ordinal);

    /// <summary>
    /// Name-to-class cache filled by TryClass. A miss is stored as zero, so a framework must be
    /// loaded before the first lookup of one of its classes, or that name stays zero.
    /// </summary>
    private static readonly Dictionary<string, nint> Classes = new(StringComparer.Ordinal);

    [DllImport(LibObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(LibObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(CoreFoundation, EntryPoint = "CFRetain")]
    public static extern nint CFRetain(nint value);

    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    public static extern void CFRelease(nint value);

    // The objc_msgSend family. In Objective-C proper, each one of these is a
    // macro that casts objc_msgSend to a signature and calls it. In C# the
    // declared parameter types ARE that signature, and marshalling does the
    // decaying: byref -> pointer, struct passed indirectly gets an address.
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern nint Send(nint self, nint sel);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern nint Send(nint self, nint sel, nint a);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern nint Send(nint self, nint sel, nint a, nint b);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern nint Send(nint self, nint sel, nint a, nint b, nint c);

    /// <summary>
    /// The index goes as nuint because objectAtIndex: takes an NSUInteger; At sends through this
    /// overload.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern nint SendIndex(nint self, nint sel, nuint index);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern nint SendUInt32(nint self, nint sel, uint value);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern unsafe nint SendBytes(nint self, nint sel, byte* bytes, nuint length);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern unsafe nint SendUtf8(nint self, nint sel, byte* text);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern unsafe nint SendObjects(nint self, nint sel, nint* objects, nuint count);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern unsafe nint SendObjectsAndKeys(nint self, nint sel, nint* objects, nint* keys, nuint count);

    /// <summary>
    /// BOOL travels as one byte: zero is NO and any other value is YES.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern nint SendWithBool(nint self, nint sel, nint a, byte flag);

    /// <summary>
    /// The last argument points at a caller-owned slot that the callee may fill with an NSError.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern unsafe nint SendWithError(nint self, nint sel, nint a, nint* error);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern void SendVoidSize(nint self, nint sel, nuint value);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern void SendVoidInt(nint self, nint sel, nint value);  // NSInteger is nint everywhere

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern void SendVoidUInt32(nint self, nint sel, uint value);

    /// <summary>
    /// CMTime goes by value, so its field layout must match CoreMedia's or the callee reads the
    /// wrong fields.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern void SendVoidTime(nint self, nint sel, CMTime value);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern unsafe byte SendAddOutput(nint self, nint sel, nint output, nint type, nint queue, nint* error);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern nint SendActivity(nint self, nint sel, ulong options, nint reason);  // NSActivityOptions is NSUInteger

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern uint SendUInt32Result(nint self, nint sel);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern void SendVoid(nint self, nint sel);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern void SendVoid(nint self, nint sel, nint a);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern void SendVoid(nint self, nint sel, nint a, nint b);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern void SendVoid(nint self, nint sel, nint a, nint b, nint c, nint d);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern void SendVoidBool(nint self, nint sel, byte flag);

    /// <summary>
    /// The result is the raw BOOL byte; compare it with zero, as RespondsTo does.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern byte SendBool(nint self, nint sel);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern byte SendBool(nint self, nint sel, nint a);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern byte SendBool(nint self, nint sel, nint a, nint b, nint c);

    /// <summary>
    /// NSInteger results come back as nint; ErrorText reads an NSError's code this way.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern nint SendInt(nint self, nint sel);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern nint SendInt(nint self, nint sel, nint a);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static extern nuint SendUInt(nint self, nint sel);

    [DllImport(LibObjC, EntryPoint = "objc_getProtocol")]
    private static extern nint objc_getProtocol([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(LibObjC, EntryPoint = "class_addProtocol")]
    private static extern byte class_addProtocol(nint cls, nint protocol);

    [DllImport(LibObjC, EntryPoint = "objc_allocateClassPair")]
    private static extern nint objc_allocateClassPair(nint superclass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, nint extraBytes);

    [DllImport(LibObjC, EntryPoint = "objc_registerClassPair")]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport(LibObjC, EntryPoint = "class_addMethod")]
    private static extern byte class_addMethod(nint cls, nint selector, nint implementation, [MarshalAs(UnmanagedType.LPUTF8Str)] string types);

    /// <summary>
    /// A push and its pop pair up on one thread; Gcd.Run brackets each piece of queued work with
    /// them.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_autoreleasePoolPush")]
    public static extern nint objc_autoreleasePoolPush();

    [DllImport(LibObjC, EntryPoint = "objc_autoreleasePoolPop")]
    public static extern void objc_autoreleasePoolPop(nint pool);

    [DllImport(Foundation, EntryPoint = "NSSetUncaughtExceptionHandler")]
    private static unsafe extern void NSSetUncaughtExceptionHandler(delegate* unmanaged[Cdecl]<nint, void> handler);

    /// <summary>Interns a selector, caching what sel_registerName returns.</summary>
    public static nint Sel(string name)
    {
        // Dictionary does not support concurrent writes, and managed work run by Gcd can reach
        // this from queue threads as well.
        lock (Selectors)
        {
            if (!Selectors.TryGetValue(name, out nint sel))
            {
                // sel_registerName returns the same selector for the same name every time, so the
                // cache changes only the cost, not the result.
                Selectors[name] = sel = sel_registerName(name);
            }

            return sel;
        }
    }

    public static nint TryClass(string name)
    {
        lock (Classes)
        {
            if (!Classes.TryGetValue(name, out nint cls))
            {
                Classes[name] = cls = objc_getClass(name);
            }

            return cls;
        }
    }

    /// <summary>A class the OS is known to have — missing one is a broken OS,
    /// not a missing peripheral, so it throws rather than returning zero.</summary>
    public static nint Class(string name)
    {
        nint cls = TryClass(name);

        if (cls == nint.Zero)
        {
            throw new InvalidOperationException($"macOS has no class {name}");
        }

        return cls;
    }

    public static bool RespondsTo(nint target, string selector)
    {
        // A zero target answers false without sending anything. The queried selector is itself
        // interned through Sel and passed as the argument.
        return target != nint.Zero && SendBool(target, Sel("respondsToSelector:"), Sel(selector)) != 0;
    }

    /// <summary>Loads an OS framework by name. False on any failure: an absent
    /// framework is a soft state.</summary>
    public static bool LoadFramework(string name)
    {
        // Loading makes the framework's classes visible to objc_getClass. The handle is discarded,
        // and nothing here unloads the framework.
        return NativeLibrary.TryLoad(
            $"/System/Library/Frameworks/{name}.framework/{name}",
            out _);
    }

    /// <summary>Reads a constant the way Apple's headers spell one
    /// (AVMediaTypeVideo is `const NSString * const`): the export is a pointer
    /// to the value, so it resolves as exported pointer -> pointer value.
    /// Falls back to an NSString of the known value if the symbol is missing.</summary>
    public static nint Constant(string framework, string name, string known)
    {
        try
        {
            // Every failure on this path ends at the fallback below: framework absent, symbol
            // absent, a null slot or a null value.
            if (NativeLibrary.TryLoad(
                    $"/System/Library/Frameworks/{framework}.framework/{framework}",
                    out nint library) &&
                NativeLibrary.TryGetExport(library, name, out nint slot) &&
                slot != nint.Zero)
            {
                // The export's address holds the NSString pointer, so one read yields the constant
                // itself; it is returned without a retain.
                nint value = Marshal.ReadIntPtr(slot);

                if (value != nint.Zero)
                {
                    return value;
                }
            }
        }
        catch (Exception)
        {
            // Fall through to the known value
        }

        // Genuinely new objects are autoreleased — retain before this scope
        // drains, otherwise the constant dies under the very lookup that needed it.
        return Retained(String(known));
    }

    /// <summary>An exported constant's value: the export is a pointer *to* the
    /// value, so it resolves as GetExport -> ReadIntPtr. IntPtr.Zero when the
    /// symbol does not exist.</summary>
    public static nint TryConstant(string framework, string name)
    {
        try
        {
            if (NativeLibrary.TryLoad(
                    $"/System/Library/Frameworks/{framework}.framework/{framework}",
                    out nint library) &&
                NativeLibrary.TryGetExport(library, name, out nint slot) &&
                slot != nint.Zero)
            {
                // Unlike Constant, there is no fallback, and a slot that holds zero returns zero.
                return Marshal.ReadIntPtr(slot);
            }
        }
        catch (Exception)
        {
            // Not defined in the OS I am on
        }

        return nint.Zero;
    }

    /// <summary>Makes — or finds an existing one of — a class whose methods are
    /// my C# functions, so Apple's object model can call into them as if it
    /// had been written in Objective-C all along (delegates, a channel
    /// target, a block invoke).</summary>
    public static nint MakeClass(string name, string? protocol, params (string Selector, nint Implementation, string Types)[] methods)
    {
        // Looked up directly rather than through the Classes cache, so a miss cached earlier
        // cannot hide a class that is already registered. A class found here is returned as is,
        // and the given methods and protocols are not added to it.
        nint existing = objc_getClass(name);

        if (existing != nint.Zero)
        {
            return existing;
        }

        // Zero extra bytes means instances carry no storage of their own. objc_allocateClassPair
        // returns zero when the name is already in use.
        nint cls = objc_allocateClassPair(Class("NSObject"), name, 0);

        if (cls == nint.Zero)
        {
            throw new InvalidOperationException($"could not make the class {name}");
        }

        foreach ((string selector, nint implementation, string types) in methods)
        {
            // Methods have to be added before objc_registerClassPair. Types is the Objective-C
            // type encoding of the implementation; for example, v@: is a void method taking self
            // and _cmd. A failure throws and leaves the pair allocated but unregistered.
            if (class_addMethod(cls, Sel(selector), implementation, types) == 0)
            {
                throw new InvalidOperationException($"could not add {selector} to {name}");
            }
        }

        // A protocol this OS does not have is skipped, not a crash.
        foreach (string one in (protocol ?? string.Empty).Split(
                     ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                // With a protocol of "A, B" this runs for "A" and then for "B". A null or blank
                // list adds no protocol.
                nint found = objc_getProtocol(one);

                if (found != nint.Zero)
                {
                    class_addProtocol(cls, found);
                }
            }
            catch (EntryPointNotFoundException)
            {
                // This OS has no such protocol
            }
        }

        // Once registered, the class can be sent alloc like any other.
        objc_registerClassPair(cls);
        return cls;
    }

    /// <summary>[[Class alloc] init] — the create rule that keeps the object,
    /// so the caller owns the release.</summary>
    public static nint New(nint cls)
    {
        return Send(Send(cls, Sel("alloc")), Sel("init"));
    }

    /// <summary>alloc only — for classes whose init is not the plain one (put
    /// them through a With... initializer).</summary>
    public static nint Alloc(string cls)
    {
        return Send(Class(cls), Sel("alloc"));
    }

    /// <summary>Keeps an autoreleased object past the end of the scope I got it
    /// in.</summary>
    public static nint Retained(nint value)
    {
        // CFRetain must not be given NULL, so zero passes through unchanged. Each retain made here
        // needs a matching CFRelease from the caller.
        return value == nint.Zero ? value : CFRetain(value);
    }

    /// <summary>
    /// An NSString is an object, not a C string — this is how I build one from
    /// mine.
    /// </summary>
    public static unsafe nint String(string text)
    {
        // stringWithUTF8String: reads up to a NUL byte, so one is appended. For example, "hé"
        // becomes 4 bytes: 3 of text and the terminator. A NUL inside the text ends the NSString
        // at that point.
        byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(text + "\0");

        fixed (byte* source = utf8)
        {
            // The bytes are only pinned for this call, because the new NSString holds its own
            // copy. The result is autoreleased.
            return SendUtf8(Class("NSString"), Sel("stringWithUTF8String:"), source);
        }
    }

    /// <summary>And this one back. UTF8String is valid for as long as the NSString is.</summary>
    public static string? Text(nint nsString)
    {
        if (nsString == nint.Zero)
        {
            return null;
        }

        nint utf8 = Send(nsString, Sel("UTF8String"));
        // PtrToStringUTF8 copies into a managed string, so the result outlives the NSString.
        return utf8 == nint.Zero ? null : Marshal.PtrToStringUTF8(utf8);
    }

    public static string Describe(nint value)
    {
        // Zero prints as nil, and a description with no UTF-8 text prints as ?.
        return value == nint.Zero ? "nil" : Text(Send(value, Sel("description"))) ?? "?";
    }

    public static unsafe nint Data(ReadOnlySpan<byte> bytes)
    {
        // An empty span pins to a null pointer with length zero, which gives an empty NSData.
        fixed (byte* source = bytes)
        {
            return SendBytes(Class("NSData"), Sel("dataWithBytes:length:"), source, (nuint)bytes.Length);
        }
    }

    /// <summary>Copies an NSData's bytes out in one go; empty when there are
    /// none or more than 1 MiB.</summary>
    public static byte[] Bytes(nint nsData)
    {
        if (nsData == nint.Zero)
        {
            return [];
        }

        // length is an NSUInteger, and it is cast to int before the range check.
        int length = (int)SendUInt(nsData, Sel("length"));

        // The cap is 1 << 20 = 1,048,576 bytes: an NSData of exactly that size is copied, while
        // one byte more returns empty, as does an empty NSData.
        if (length <= 0 || length > 1 << 20)
        {
            return [];
        }

        nint source = Send(nsData, Sel("bytes"));

        if (source == nint.Zero)
        {
            return [];
        }

        var bytes = new byte[length];
        // A single copy out of the NSData's own buffer, which is read only while the NSData is
        // alive.
        Marshal.Copy(source, bytes, 0, length);
        return bytes;
    }

    /// <summary>An NSArray of the objects I was given.</summary>
    public static unsafe nint Array(params nint[] objects)
    {
        // An empty input goes to +array, so no pointer into an empty array is ever passed.
        if (objects.Length == 0)
        {
            return Send(Class("NSArray"), Sel("array"));
        }

        // NSArray retains each element, so the caller may release the objects afterwards. None may
        // be zero, since an NSArray cannot hold nil.
        fixed (nint* source = objects)
        {
            return SendObjects(Class("NSArray"), Sel("arrayWithObjects:count:"), source, (nuint)objects.Length);
        }
    }

    /// <summary>An NSDictionary of the keys and values I was given.</summary>
    public static unsafe nint Dictionary(params (nint Key, nint Value)[] pairs)
    {
        nint[] keys = new nint[Math.Max(pairs.Length, 1)];
        nint[] values = new nint[keys.Length];
        for (int i = 0; i < pairs.Length; i++) (keys[i], values[i]) = pairs[i];
        fixed (nint* k = keys, v = values)
        {
            return SendObjectsAndKeys(Class("NSDictionary"), Sel("dictionaryWithObjects:forKeys:count:"), v, k, (nuint)pairs.Length);
        }
    }

    public static int Count(nint nsArray)
    {
        // Zero counts as an empty array.
        return nsArray == nint.Zero ? 0 : (int)SendUInt(nsArray, Sel("count"));
    }

    public static nint At(nint nsArray, int index)
    {
        // No bounds check is made here, so callers keep 0 <= index < Count. objectAtIndex: raises
        // an Objective-C exception when out of range, and a negative int casts to a huge nuint.
        return SendIndex(nsArray, Sel("objectAtIndex:"), (nuint)index);
    }

    public static nint Number(uint value)
    {
        return SendUInt32(Class("NSNumber"), Sel("numberWithUnsignedInt:"), value);
    }

    public static nint Number(int value)
    {
        // The int travels as its 32-bit pattern: -1 goes as 0xFFFFFFFF, which numberWithInt: reads
        // back as -1.
        return SendUInt32(Class("NSNumber"), Sel("numberWithInt:"), (uint)value);
    }

    public static string ErrorText(nint nsError)
    {
        if (nsError == nint.Zero)
        {
            return "no error";
        }

        string what = Text(Send(nsError, Sel("localizedDescription"))) ?? "?";
        string domain = Text(Send(nsError, Sel("domain"))) ?? "?";
        nint code = SendInt(nsError, Sel("code"));
        // For example, description Denied, domain D and code 3 give "Denied (D 3)"; a missing
        // string shows as ?.
        return $"{what} ({domain} {code})";
    }

    /// <summary>
    /// A value from the main bundle's Info.plist (CFBundleIdentifier and
    /// friends), or null.
    /// </summary>
    public static string? InfoPlistValue(string key)
    {
        nint bundle = Send(Class("NSBundle"), Sel("mainBundle"));

        if (bundle == nint.Zero)
        {
            return null;
        }

        // The key NSString is autoreleased and is needed only for this call. The value is read as
        // an NSString through Text, and an absent key yields null.
        return Text(Send(bundle, Sel("objectForInfoDictionaryKey:"), String(key)));
    }

    // -- blocks -----------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct BlockDescriptor
    {
        /// <summary>
        /// Block ABI descriptor: Reserved stays 0, Size is the literal's size, and Signature is
        /// read because BlockHasSignature is set in the literal's flags.
        /// </summary>
        public nuint Reserved;
        public nuint Size;
        public nint Signature;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BlockLiteral
    {
        /// <summary>
        /// Field order follows the Block ABI literal: class pointer, flags, reserved, invoke
        /// function, descriptor. That is 32 bytes on 64-bit.
        /// </summary>
        public nint Isa;
        public int Flags;
        public int Reserved;
        public nint Invoke;
        public unsafe BlockDescriptor* Descriptor;
    }

    /// <summary>
    /// Flag bits from the Block ABI. The global bit turns off reference counting, so copying
    /// returns the same block; the signature bit means the descriptor carries a type encoding.
    /// </summary>
    private const int BlockIsGlobal = 1 << 28;
    private const int BlockHasSignature = 1 << 30;

    /// <summary>
    /// A global block whose invoke is a C# static. Globals are opted out of
    /// the refcounting the ordinary block literal gets, so the block and its
    /// descriptor are mine and live to the end of the process, on purpose.
    /// Zero when the global block class cannot be found.
    /// </summary>
    public static unsafe nint MakeBlock(nint invoke, string signature)
    {
        // The isa is the address of the _NSConcreteGlobalBlock symbol itself, not a value read
        // through it as in Constant.
        if (!NativeLibrary.TryLoad(LibSystem, out nint libsystem) ||
            !NativeLibrary.TryGetExport(libsystem, "_NSConcreteGlobalBlock", out nint isaSlot) ||
            isaSlot == nint.Zero)
        {
            return nint.Zero;
        }

        // Zeroed so that Reserved starts at 0. Neither allocation, nor the signature string, is
        // freed anywhere here.
        var descriptor = (BlockDescriptor*)NativeMemory.AllocZeroed((nuint)sizeof(BlockDescriptor));
        descriptor->Size = (nuint)sizeof(BlockLiteral);
        descriptor->Signature = Marshal.StringToCoTaskMemUTF8(signature);

        var literal = (BlockLiteral*)NativeMemory.AllocZeroed((nuint)sizeof(BlockLiteral));
        literal->Isa = isaSlot;
        literal->Flags = BlockIsGlobal | BlockHasSignature;
        // Native code calls invoke with the block pointer as its first argument, followed by the
        // block's parameters, and the signature string has to describe that.
        literal->Invoke = invoke;
        literal->Descriptor = descriptor;
        return (nint)literal;
    }

    // -- last resort --------------------------------------------------------

    /// <summary>Sends uncaught Objective-C exceptions to the log before the process goes.</summary>
    public static unsafe void LogUncaughtExceptions(Action<string> log)
    {
        _log = log;
        NSSetUncaughtExceptionHandler(&OnUncaught);
    }

    /// <summary>
    /// The last resort handler for uncaught Objective-C exceptions: logs the
    /// exception's name and reason.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnUncaught(nint exception)
    {
        try
        {
            // A message sent to a zero exception returns zero, and Text turns zero into null, so
            // either part can print as empty.
            string? name = Text(Send(exception, Sel("name")));
            string? reason = Text(Send(exception, Sel("reason")));
            // _log is the only sink; when it is null, nothing is written.
            _log?.Invoke($"[crash] macOS exception {name}: {reason}");
        }
        catch (Exception)
        {
            // No thread may die on the last-resort handler itself.
        }
    }
}
