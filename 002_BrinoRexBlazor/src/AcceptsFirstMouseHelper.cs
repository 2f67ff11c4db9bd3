/*
 * Forces AppKit views and windows to answer YES for acceptsFirstMouse: and acceptsMouseMovedEvents
 * by swapping method implementations for marshaled managed callbacks through the Objective-C
 * runtime. Enable patches the methods on NSView and NSWindow themselves, adding them when the
 * class has none. SwizzleAllOverrides walks every registered class and repoints the NSView
 * subclasses that resolve acceptsFirstMouse: to their own implementation. Both paths share the
 * static delegate fields, which keep the callbacks reachable while native code may still call the
 * function pointers made from them.
 */
using System.Runtime.InteropServices;
using ObjCRuntime;

namespace BrinoRex.Blazor;

public static class AcceptsFirstMouseHelper
{
    /// <summary>
    /// Native signatures for the replacement implementations: the receiver and the selector, plus
    /// the event argument for acceptsFirstMouse:. The byte return carries the Objective-C BOOL.
    /// </summary>
    private delegate byte ReturnBoolDelegate(nint self, nint sel);
    private delegate byte ReturnBoolWithArgDelegate(nint self, nint sel, nint arg);
    
    /// <summary>
    /// Kept in static fields because a function pointer from Marshal.GetFunctionPointerForDelegate
    /// stays valid only while its delegate has not been collected.
    /// </summary>
    private static ReturnBoolWithArgDelegate? _acceptsFirstMouseHandler;
    private static ReturnBoolDelegate? _acceptsMouseMovedHandler;

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string className);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "class_getInstanceMethod")]
    private static extern nint class_getInstanceMethod(nint cls, nint sel);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "class_addMethod")]
    private static extern bool class_addMethod(nint cls, nint sel, nint imp, string types);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "method_setImplementation")]
    private static extern nint method_setImplementation(nint method, nint imp);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "class_getSuperclass")]
    private static extern nint class_getSuperclass(nint cls);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_getClassList")]
    private static extern int objc_getClassList(nint[]? buffer, int bufferCount);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "class_getMethodImplementation")]
    private static extern nint class_getMethodImplementation(nint cls, nint sel);

    public static void Enable()
    {
        SwizzleAcceptsFirstMouse();
        SwizzleAcceptsMouseMovedEvents();
    }

    // Discover all NSView subclasses (including ObjC-only classes like the private
    // Mac Catalyst NSWKWebView) that override acceptsFirstMouse: and replace their
    // implementation so they always return YES.
    public static void SwizzleAllOverrides()
    {
        // Reuses the delegate created by Enable when one exists instead of making a new one.
        _acceptsFirstMouseHandler ??= AcceptsFirstMouseImpl;
        var imp = Marshal.GetFunctionPointerForDelegate(_acceptsFirstMouseHandler);
        var sel = sel_registerName("acceptsFirstMouse:");
        SwizzleAllNSViewSubclasses(imp, sel);
    }

    private static void SwizzleAcceptsFirstMouse()
    {
        _acceptsFirstMouseHandler = AcceptsFirstMouseImpl;
        var newImp = Marshal.GetFunctionPointerForDelegate(_acceptsFirstMouseHandler);
        var selector = sel_registerName("acceptsFirstMouse:");
        var nsViewClass = objc_getClass("NSView");

        // objc_getClass returns zero when no class of that name is loaded, and then nothing is
        // patched.
        if (nsViewClass == IntPtr.Zero)
            return;

        // class_getInstanceMethod also returns a method inherited from a superclass, and then
        // method_setImplementation changes it on the class that declares it.
        var method = class_getInstanceMethod(nsViewClass, selector);
        if (method != IntPtr.Zero)
        {
            method_setImplementation(method, newImp);
        }
        else
        {
            // The type encoding B@:@ means a BOOL result, the receiver, the selector and one
            // object argument, which matches ReturnBoolWithArgDelegate.
            class_addMethod(nsViewClass, selector, newImp, "B@:@");
        }
    }

    private static void SwizzleAcceptsMouseMovedEvents()
    {
        _acceptsMouseMovedHandler = AcceptsMouseMovedImpl;
        var newImp = Marshal.GetFunctionPointerForDelegate(_acceptsMouseMovedHandler);
        var selector = sel_registerName("acceptsMouseMovedEvents");
        var nsWindowClass = objc_getClass("NSWindow");

        if (nsWindowClass == IntPtr.Zero)
            return;

        var method = class_getInstanceMethod(nsWindowClass, selector);
        if (method != IntPtr.Zero)
        {
            method_setImplementation(method, newImp);
        }
        else
        {
            // B@: is the same encoding without the event argument, which matches
            // ReturnBoolDelegate.
            class_addMethod(nsWindowClass, selector, newImp, "B@:");
        }
    }

    private static void SwizzleAllNSViewSubclasses(nint imp, nint sel)
    {
        var nsViewClass = objc_getClass("NSView");
        if (nsViewClass == IntPtr.Zero)
            return;

        // Fetch the base class implementation once for comparison
        var baseImp = class_getMethodImplementation(nsViewClass, sel);

        // Query the total number of registered Objective-C classes
        int numClasses = objc_getClassList(null, 0);
        if (numClasses <= 0)
            return;

        // The first call passes a null buffer and returns only the count; this second call fills
        // an array of that size.
        var classes = new nint[numClasses];
        objc_getClassList(classes, numClasses);

        foreach (var cls in classes)
        {
            if (cls == IntPtr.Zero || cls == nsViewClass)
                continue;

            // Verify if this class inherits from NSView
            var superclass = class_getSuperclass(cls);
            // Walks the superclass chain up to the root, where class_getSuperclass returns zero.
            // NSView itself was already skipped above.
            var isSubclass = false;
            while (superclass != IntPtr.Zero)
            {
                if (superclass == nsViewClass)
                {
                    isSubclass = true;
                    break;
                }
                superclass = class_getSuperclass(superclass);
            }

            if (isSubclass)
            {
                // Try to discover an overridden implementation via runtime lookup.
                var implementation = class_getMethodImplementation(cls, sel);
                // Skips classes whose lookup resolves to NSView's own implementation, because they
                // inherit it, and classes that already resolve to the replacement.
                if (implementation != IntPtr.Zero && implementation != baseImp && implementation != imp)
                {
                    // Force swap the method implementation to our free-floating marshaled Objective-C delegate
                    method_setImplementation(class_getInstanceMethod(cls, sel), imp);
                }
            }
        }
    }

    [ObjCRuntime.MonoPInvokeCallback(typeof(ReturnBoolWithArgDelegate))]
    private static byte AcceptsFirstMouseImpl(nint self, nint sel, nint theEvent)
    {
        return 1; // YES
    }

    [ObjCRuntime.MonoPInvokeCallback(typeof(ReturnBoolDelegate))]
    private static byte AcceptsMouseMovedImpl(nint self, nint sel)
    {
        return 1; // YES
    }
}
