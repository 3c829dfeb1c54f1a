/*
 * Declares the IDispatch-only COM interface that SqlServerList implements; late-bound clients call
 * its members by these fixed DispIds.
 */
using System;
using System.Runtime.InteropServices;

namespace SmoCOM
{
    [Guid("B270149E-5114-4FA9-98DE-BB052E38555A"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _SqlServerList
    {
        [DispId(1)]
        void RefreshList();
        [DispId(2)]
        Int32 Count();
        [DispId(3)]
        string Item(int index);
        [DispId(4)]
        string GetFullExceptionText();
        [DispId(5)]
        bool IsSmoAvailable();
    }
}
