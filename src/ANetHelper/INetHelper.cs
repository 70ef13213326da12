/*
 * Declares a late-bound COM dispatch interface for using reflection from COM callers: invoking
 * members on a handle-wrapped object, a plain object or a type, creating instances and loading
 * assemblies by file name, describing members, and attaching or detaching event handlers.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;

namespace ANetHelper
{
    /// <summary>
    /// Being dispatch-only, callers bind through the DispId numbers below, so renumbering them
    /// breaks existing callers.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetHelper
    {
        [DispId(1)]
        object InvokeMember1(ObjectHandle oh, Type ot, string sMemberName, int bf, object[] avrParamType, ref object[] args);

        [DispId(2)]
        object InvokeMember2(object obj, Type ot, string sMemberName, int bf, object[] avrParamType, ref object[] args);

        [DispId(3)]
        object InvokeMember3(Type ot, string sMemberName, int bf, object[] avrParamType, ref object[] args);

        [DispId(4)]
        object CreateInstance(string sAssemblyFileName, string sClassName, object[] avrParamType, ref object[] args);

        [DispId(5)]
        string[] GetDescription(Type ot, string sMemberName, int bf, object[] avrParamType);

        [DispId(6)]
        object LoadAssembly(string sAssemblyFileName);

        [DispId(7)]
        object AddEvent(ObjectHandle ohTarget, string sEvent, ObjectHandle ohNetHandler, [MarshalAs(UnmanagedType.IDispatch)] object objComHandler);

        [DispId(8)]
        bool RemoveEvent(ObjectHandle ohTarget, string sEvent, ObjectHandle ohNetHandler);

        [DispId(9)]
        int GetImage(Type type);

        /// <summary>
        /// Differs from DispId 7 only by taking the target as a plain object, not an ObjectHandle;
        /// its own DispId keeps the overloads apart.
        /// </summary>
        [DispId(10)]
        object AddEvent(object oTarget, string sEvent, ObjectHandle ohNetHandler, [MarshalAs(UnmanagedType.IDispatch)] object objComHandler);

        [DispId(11)]
        bool RemoveEvent(object oTarget, string sEvent, ObjectHandle ohNetHandler);

        [DispId(12)]
        object CreateObjectHandle(object obj);
    }
}
