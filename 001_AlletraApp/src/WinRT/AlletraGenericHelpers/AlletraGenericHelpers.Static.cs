/*
 * These are native entry points through which WinRT callers use managed collections of several
 * element types: enumerables of DependencyObject, FrameworkElement and Panel, a float list and its
 * enumerator, an enumerator of IVisualElement2, and read-only lists of int and of read-only double
 * lists. Every method is UnmanagedCallersOnly with stdcall, so native code can reach it only
 * through a function pointer. Each one hands thisPtr on as an IntPtr to the
 * ABI.System.Collections.Generic helper for its element type. Results go back through the caller's
 * out pointers: bools as a byte, scalars copied, interfaces and arrays through MarshalInterface or
 * MarshalBlittable. An exception becomes an HRESULT, and success returns 0.
 */
#nullable disable
#pragma warning disable CS0169, CS1573, CS0612, CA1416, CS8019, CS1570, CS1591, IDE0079, IDE0161
using System;
using System.Runtime.InteropServices;
using ABI.System.Collections.Generic;

namespace WinRT.AlletraGenericHelpers
{
    static partial class IEnumerable_Microsoft_UI_Xaml_DependencyObject 
    {
        /// <summary>
        /// Returns an enumerator over DependencyObject items as a native interface pointer. The out
        /// slot is cleared first. If Abi_First_0 or MarshalInterface.FromManaged throws, the
        /// assignment never runs and the caller is left holding null rather than whatever was in
        /// its memory.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_First_0(void* thisPtr, IntPtr* __return_value__)
        {
            *__return_value__ = default;
            try {
                *__return_value__ = MarshalInterface<global::System.Collections.Generic.IEnumerator<global::Microsoft.UI.Xaml.DependencyObject>>.FromManaged(ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.UI.Xaml.DependencyObject>.Abi_First_0((IntPtr)thisPtr)); 
            } catch (Exception __exception__) {
                // An exception must not leave an UnmanagedCallersOnly method and unwind into
                // native frames, so it stops here. It is first passed to SetErrorInfo, and then
                // the HRESULT that GetHRForException derives from the same exception is returned
                // in place of the result.
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            // 0 is S_OK, the COM and WinRT success code. The native caller should read the out
            // value only after seeing it.
            return 0;
        }

        /// <summary>
        /// The static readonly initializer calls Init once, when the runtime initializes this
        /// class, and keeps its bool. Reading Initialized reads this field, so Init has run by the
        /// time any code sees the property's value.
        /// </summary>
        private static readonly bool _initialized = Init();
        internal static bool Initialized => _initialized;
    }
}
namespace WinRT.AlletraGenericHelpers
{
    static partial class IList_float 
    {
        /// <summary>
        /// Returns the float at index in the managed IList&lt;float&gt; behind thisPtr. The value
        /// is staged in __retval and copied to the caller only after the helper returns normally. A
        /// failing lookup therefore leaves the 0.0f written below and reports the problem only
        /// through the HRESULT.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_GetAt_0(void* thisPtr, uint index, float* __return_value__)
        {
            global::System.Single __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IListMethods<global::System.Single>.Abi_GetAt_0((IntPtr)thisPtr, index);
                *__return_value__ = __retval;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Gives the native caller a read-only view of the float list. The helper returns an
        /// IReadOnlyList&lt;float&gt;, and MarshalInterface.FromManaged turns it into the interface
        /// pointer stored in the out slot, which was zeroed beforehand.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_GetView_2(void* thisPtr, IntPtr* __return_value__)
        {
            global::System.Collections.Generic.IReadOnlyList<global::System.Single> __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IListMethods<global::System.Single>.Abi_GetView_2((IntPtr)thisPtr);
                *__return_value__ = MarshalInterface<global::System.Collections.Generic.IReadOnlyList<global::System.Single>>.FromManaged(__retval);
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Searches the float list for value and has two outputs. Both are cleared first. The
        /// helper's out argument lands in indexLocal and is copied to *index only after the call
        /// returns, so a throw leaves the caller's index at 0. Example: for [2.5, 7.0] and value
        /// 7.0, under the WinRT IndexOf contract the helper reports a match and this method writes
        /// 1 to *index and 1 to the result byte.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_IndexOf_3(void* thisPtr, float value, uint* index, byte* __return_value__)
        {
            System.Boolean __retval = default;
            *index = default;
            *__return_value__ = default;
            uint indexLocal = default;
            try {
                __retval = ABI.System.Collections.Generic.IListMethods<global::System.Single>.Abi_IndexOf_3((IntPtr)thisPtr, value, out indexLocal);
                *index = indexLocal;
                *__return_value__ = __retval ? (byte)1 : (byte)0;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Overwrites the element at index with value. Nothing is written back to the caller, so
        /// the HRESULT is the only result: 0 after a normal return, otherwise the code derived from
        /// what the helper threw.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_SetAt_4(void* thisPtr, uint index, float value)
        {
            try {
                ABI.System.Collections.Generic.IListMethods<global::System.Single>.Abi_SetAt_4((IntPtr)thisPtr, index, value);
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Inserts value at index through the helper. Like SetAt, it has no out parameter and
        /// reports only through the returned HRESULT.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_InsertAt_5(void* thisPtr, uint index,float value)
        {
            try {
                ABI.System.Collections.Generic.IListMethods<global::System.Single>.Abi_InsertAt_5((IntPtr)thisPtr, index,value);
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Removes the element at index. The index is a uint, so a caller cannot pass a negative
        /// position. This method does no range check of its own, and any exception the helper
        /// raises comes back as the HRESULT.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_RemoveAt_6(void* thisPtr, uint index)
        {
            try {
                ABI.System.Collections.Generic.IListMethods<global::System.Single>.Abi_RemoveAt_6((IntPtr)thisPtr, index);
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Adds value at the end of the list. A float arrives by value in the stdcall frame, so no
        /// marshaller is involved in either direction.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_Append_7(void* thisPtr,float value)
        {
            try {
                ABI.System.Collections.Generic.IListMethods<global::System.Single>.Abi_Append_7((IntPtr)thisPtr,value);
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Removes the last element. Only thisPtr is passed, so the behaviour on an empty list is
        /// decided entirely by the helper, and a throw from it is surfaced as the HRESULT.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_RemoveAtEnd_8(void* thisPtr)
        {
            try {
                ABI.System.Collections.Generic.IListMethods<global::System.Single>.Abi_RemoveAtEnd_8((IntPtr)thisPtr);
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Empties the list through the helper. As with the other members that return void, success
        /// is signalled only by returning 0.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_Clear_9(void* thisPtr)
        {
            try {
                ABI.System.Collections.Generic.IListMethods<global::System.Single>.Abi_Clear_9((IntPtr)thisPtr);
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Fills a caller-owned float buffer, starting at startIndex in the list. Under the WinRT
        /// GetMany contract, the returned count is how many slots hold real items. Example: a
        /// 4-slot buffer and startIndex 2 on a 5-element list yields a count of 3.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_GetMany_10(void* thisPtr, uint startIndex, int __itemsSize, void* items, uint* __return_value__)
        {
            System.UInt32 __retval = default;
            *__return_value__ = default;
            // FromAbiArray takes the buffer length __itemsSize and the native pointer together as
            // one tuple and produces the managed array the helper fills.
            var items_marshalled = MarshalBlittable<global::System.Single>.FromAbiArray((__itemsSize, (IntPtr)items));
            try {
                // The array is passed by ref, so the helper may fill it in place or replace it.
                // What gets copied back is whatever items_marshalled holds afterwards.
                __retval = ABI.System.Collections.Generic.IListMethods<global::System.Single>.Abi_GetMany_10((IntPtr)thisPtr, startIndex, ref items_marshalled);
                // This writes the helper's results into the caller's buffer at items. The count
                // below is stored only after this succeeds, so the caller never receives a count
                // on a failed call.
                MarshalBlittable<global::System.Single>.CopyManagedArray(items_marshalled, (IntPtr)items);
                *__return_value__ = __retval;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Replaces the whole list with the caller's float array. The array is only read, so it is
        /// converted inline with FromAbiArray and, unlike GetMany, nothing is copied back to items.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_ReplaceAll_11(void* thisPtr, int __itemsSize, void* items)
        {
            try {
                ABI.System.Collections.Generic.IListMethods<global::System.Single>.Abi_ReplaceAll_11((IntPtr)thisPtr, MarshalBlittable<global::System.Single>.FromAbiArray((__itemsSize, (IntPtr)items)));
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Reports the list's element count as a uint. The out value is copied from __retval only
        /// after a normal return, so it stays 0 when the helper throws.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_get_Size_1(void* thisPtr, uint* __return_value__)
        {
            System.UInt32 __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IListMethods<global::System.Single>.Abi_get_Size_1((IntPtr)thisPtr);
                *__return_value__ = __retval;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        private static readonly bool _initialized = Init();
        internal static bool Initialized => _initialized;
    }
}
namespace WinRT.AlletraGenericHelpers
{
    static partial class IEnumerator_Microsoft_UI_Composition_IVisualElement2 
    {
        /// <summary>
        /// Advances the enumerator of IVisualElement2 objects and returns the helper's bool as a
        /// byte, 1 or 0. Under the WinRT iterator contract, 0 means the enumerator has moved past
        /// the last element.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_MoveNext_2(void* thisPtr, byte* __return_value__)
        {
            System.Boolean __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.UI.Composition.IVisualElement2>.Abi_MoveNext_2((IntPtr)thisPtr);
                *__return_value__ = __retval ? (byte)1 : (byte)0;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Batch form of Current and MoveNext for interface elements. There is no startIndex:
        /// reading continues from the enumerator's own position. Because the elements are
        /// interfaces, MarshalInterface converts the native buffer both ways; MarshalBlittable is
        /// not used here.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_GetMany_3(void* thisPtr, int __itemsSize, void* items, uint* __return_value__)
        {
            System.UInt32 __retval = default;
            *__return_value__ = default;
            var items_marshalled = MarshalInterface<global::Microsoft.UI.Composition.IVisualElement2>.FromAbiArray((__itemsSize, (IntPtr)items));
            try {
                __retval = ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.UI.Composition.IVisualElement2>.Abi_GetMany_3((IntPtr)thisPtr, ref items_marshalled);
                // The helper's count, not __itemsSize, tells the caller how many of the
                // copied-back slots hold real elements. A short final batch returns a count below
                // the buffer length.
                MarshalInterface<global::Microsoft.UI.Composition.IVisualElement2>.CopyManagedArray(items_marshalled, (IntPtr)items);
                *__return_value__ = __retval;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Returns the element the enumerator is on, converted by MarshalInterface.FromManaged to a
        /// native interface pointer. The pointer is stored only after the helper returns, so a
        /// throw leaves null in the slot.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_get_Current_0(void* thisPtr, IntPtr* __return_value__)
        {
            global::Microsoft.UI.Composition.IVisualElement2 __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.UI.Composition.IVisualElement2>.Abi_get_Current_0((IntPtr)thisPtr);
                *__return_value__ = MarshalInterface<global::Microsoft.UI.Composition.IVisualElement2>.FromManaged(__retval);
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Reports whether the enumerator is on an element, as a byte of 1 or 0. In the WinRT
        /// iterator contract, this is the check that makes get_Current valid to read.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_get_HasCurrent_1(void* thisPtr, byte* __return_value__)
        {
            System.Boolean __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.UI.Composition.IVisualElement2>.Abi_get_HasCurrent_1((IntPtr)thisPtr);
                *__return_value__ = __retval ? (byte)1 : (byte)0;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        private static readonly bool _initialized = Init();
        internal static bool Initialized => _initialized;
    }
}
namespace WinRT.AlletraGenericHelpers
{
    static partial class IEnumerable_Microsoft_UI_Xaml_FrameworkElement 
    {
        /// <summary>
        /// Returns an enumerator over FrameworkElement items. It differs from the DependencyObject
        /// entry point only in the element type, and that type is named in both the helper and
        /// MarshalInterface.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_First_0(void* thisPtr, IntPtr* __return_value__)
        {
            *__return_value__ = default;
            try {
                *__return_value__ = MarshalInterface<global::System.Collections.Generic.IEnumerator<global::Microsoft.UI.Xaml.FrameworkElement>>.FromManaged(ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.UI.Xaml.FrameworkElement>.Abi_First_0((IntPtr)thisPtr)); 
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        private static readonly bool _initialized = Init();
        internal static bool Initialized => _initialized;
    }
}
namespace WinRT.AlletraGenericHelpers
{
    static partial class IEnumerator_float 
    {
        /// <summary>
        /// Advances the float enumerator. The result byte uses the same 1/0 encoding as the other
        /// boolean outputs here and stays 0 if the helper throws.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_MoveNext_2(void* thisPtr, byte* __return_value__)
        {
            System.Boolean __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Single>.Abi_MoveNext_2((IntPtr)thisPtr);
                *__return_value__ = __retval ? (byte)1 : (byte)0;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Copies up to __itemsSize floats from the enumerator's position into the caller's buffer.
        /// Floats are blittable, so MarshalBlittable handles the array in both directions. Example:
        /// a 3-slot buffer with two items left comes back, under the WinRT contract, with a count
        /// of 2, and only the first two slots are meaningful.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_GetMany_3(void* thisPtr, int __itemsSize, void* items, uint* __return_value__)
        {
            System.UInt32 __retval = default;
            *__return_value__ = default;
            var items_marshalled = MarshalBlittable<global::System.Single>.FromAbiArray((__itemsSize, (IntPtr)items));
            try {
                __retval = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Single>.Abi_GetMany_3((IntPtr)thisPtr, ref items_marshalled);
                MarshalBlittable<global::System.Single>.CopyManagedArray(items_marshalled, (IntPtr)items);
                *__return_value__ = __retval;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// The current float goes back by value through a float pointer with no marshaller, because
        /// a float has the same layout on both sides.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_get_Current_0(void* thisPtr, float* __return_value__)
        {
            global::System.Single __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Single>.Abi_get_Current_0((IntPtr)thisPtr);
                *__return_value__ = __retval;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Same 1/0 byte encoding as MoveNext. The byte stays 0 if the helper throws before
        /// __retval is copied.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_get_HasCurrent_1(void* thisPtr, byte* __return_value__)
        {
            System.Boolean __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Single>.Abi_get_HasCurrent_1((IntPtr)thisPtr);
                *__return_value__ = __retval ? (byte)1 : (byte)0;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        private static readonly bool _initialized = Init();
        internal static bool Initialized => _initialized;
    }
}
namespace WinRT.AlletraGenericHelpers
{
    static partial class IEnumerable_Microsoft_UI_Xaml_Controls_Panel 
    {
        /// <summary>
        /// Returns an enumerator over Panel items. The enumerator is obtained and marshalled in a
        /// single expression, so a throw in either step skips the store and leaves the null written
        /// above.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_First_0(void* thisPtr, IntPtr* __return_value__)
        {
            *__return_value__ = default;
            try {
                *__return_value__ = MarshalInterface<global::System.Collections.Generic.IEnumerator<global::Microsoft.UI.Xaml.Controls.Panel>>.FromManaged(ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.UI.Xaml.Controls.Panel>.Abi_First_0((IntPtr)thisPtr)); 
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        private static readonly bool _initialized = Init();
        internal static bool Initialized => _initialized;
    }
}
namespace WinRT.AlletraGenericHelpers
{
    static partial class IReadOnlyList_System_Collections_Generic_IReadOnlyList_double_ 
    {
        /// <summary>
        /// The elements here are themselves read-only lists of double, so GetAt returns an
        /// interface pointer to the inner list instead of a plain value. Example: for an outer list
        /// [[1.0, 2.0], [3.0]], index 1 yields a pointer for the list [3.0].
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_GetAt_0(void* thisPtr, uint index, IntPtr* __return_value__)
        {
            global::System.Collections.Generic.IReadOnlyList<global::System.Double> __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IReadOnlyList<global::System.Double>> .Abi_GetAt_0((IntPtr)thisPtr, index);
                *__return_value__ = MarshalInterface<global::System.Collections.Generic.IReadOnlyList<global::System.Double>>.FromManaged(__retval);
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// The value to search for arrives as a native interface pointer. MarshalInterface.FromAbi
        /// turns it into a managed IReadOnlyList&lt;double&gt; inside the try, so a failed
        /// conversion is reported as an HRESULT like any other failure. As in the other IndexOf
        /// methods, the position passes through indexLocal before reaching *index.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_IndexOf_2(void* thisPtr, void* value, uint* index, byte* __return_value__)
        {
            System.Boolean __retval = default;
            *index = default;
            *__return_value__ = default;
            uint indexLocal = default;
            try {
                __retval = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IReadOnlyList<global::System.Double>> .Abi_IndexOf_2((IntPtr)thisPtr, MarshalInterface<global::System.Collections.Generic.IReadOnlyList<global::System.Double>>.FromAbi((IntPtr)value), out indexLocal);
                *index = indexLocal;
                *__return_value__ = __retval ? (byte)1 : (byte)0;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Fills a caller buffer of interface pointers, starting at startIndex, with one inner list
        /// per slot. The buffer becomes a managed array of IReadOnlyList&lt;double&gt;, the helper
        /// fills it by ref, and CopyManagedArray writes it back before the count is stored.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_GetMany_3(void* thisPtr, uint startIndex, int __itemsSize, void* items, uint* __return_value__)
        {
            System.UInt32 __retval = default;
            *__return_value__ = default;
            var items_marshalled = MarshalInterface<global::System.Collections.Generic.IReadOnlyList<global::System.Double>>.FromAbiArray((__itemsSize, (IntPtr)items));
            try {
                __retval = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IReadOnlyList<global::System.Double>> .Abi_GetMany_3((IntPtr)thisPtr, startIndex, ref items_marshalled);
                MarshalInterface<global::System.Collections.Generic.IReadOnlyList<global::System.Double>>.CopyManagedArray(items_marshalled, (IntPtr)items);
                *__return_value__ = __retval;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Counts only the outer entries; the lengths of the inner double lists do not enter into
        /// it. Example: [[1.0, 2.0], [3.0]] gives 2.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_get_Size_1(void* thisPtr, uint* __return_value__)
        {
            System.UInt32 __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IReadOnlyList<global::System.Double>> .Abi_get_Size_1((IntPtr)thisPtr);
                *__return_value__ = __retval;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        private static readonly bool _initialized = Init();
        internal static bool Initialized => _initialized;
    }
}
namespace WinRT.AlletraGenericHelpers
{
    static partial class IReadOnlyList_int 
    {
        /// <summary>
        /// Returns the int at index in the read-only list. The int is copied by value into the out
        /// slot and stays 0 if the helper throws.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_GetAt_0(void* thisPtr, uint index, int* __return_value__)
        {
            global::System.Int32 __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Int32>.Abi_GetAt_0((IntPtr)thisPtr, index);
                *__return_value__ = __retval;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Searches for an int value. Example: in [4, 9, 9], searching for 9 under the WinRT
        /// IndexOf contract reports true with *index set to 1, the first match. On no match, the
        /// byte is 0 and *index gets whatever the helper left in indexLocal.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_IndexOf_2(void* thisPtr,int value, uint* index, byte* __return_value__)
        {
            System.Boolean __retval = default;
            *index = default;
            *__return_value__ = default;
            uint indexLocal = default;
            try {
                __retval = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Int32>.Abi_IndexOf_2((IntPtr)thisPtr,value, out indexLocal);
                *index = indexLocal;
                *__return_value__ = __retval ? (byte)1 : (byte)0;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Same buffer round trip as the other GetMany methods. MarshalBlittable&lt;int&gt; is
        /// enough because an int array needs no per-element conversion. Example: a 2-slot buffer
        /// with startIndex 1 on [4, 9, 9] receives 9 and 9, and under the WinRT contract the count
        /// is 2.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_GetMany_3(void* thisPtr, uint startIndex, int __itemsSize, void* items, uint* __return_value__)
        {
            System.UInt32 __retval = default;
            *__return_value__ = default;
            var items_marshalled = MarshalBlittable<global::System.Int32>.FromAbiArray((__itemsSize, (IntPtr)items));
            try {
                __retval = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Int32>.Abi_GetMany_3((IntPtr)thisPtr, startIndex, ref items_marshalled);
                MarshalBlittable<global::System.Int32>.CopyManagedArray(items_marshalled, (IntPtr)items);
                *__return_value__ = __retval;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    
        /// <summary>
        /// Reports the number of ints in the read-only list as a uint. It is written only after the
        /// helper returns normally.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_get_Size_1(void* thisPtr, uint* __return_value__)
        {
            System.UInt32 __retval = default;
            *__return_value__ = default;
            try {
                __retval = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Int32>.Abi_get_Size_1((IntPtr)thisPtr);
                *__return_value__ = __retval;
            } catch (Exception __exception__) {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        private static readonly bool _initialized = Init();
        internal static bool Initialized => _initialized;
    }
}
