using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Shell32
{
    #region Shell32 Com Object Definition
    /// <summary>
    /// Folder interface definition
    /// </summary>
    /// <remarks>Declares only the members used, so calls go through IDispatch by DispId, not by vtable slot.</remarks>
    [ComImport, Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Title")]
    public interface Folder
    {
        /// <summary>Get folder's title</summary>
        [DispId(0)]
        string Title { [return: MarshalAs(UnmanagedType.BStr)][DispId(0)] get; }

        /// <summary>Get folder item by name</summary>
        [DispId(1610743813)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItem ParseName([In, MarshalAs(UnmanagedType.BStr)] string bName);

        /// <summary>Get details of folder item</summary>
        /// <param name="vItem">Folder item</param>
        /// <param name="iColumn">Column index</param>
        /// <returns>Detail</returns>
        [DispId(1610743817)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDetailsOf([In, MarshalAs(UnmanagedType.Struct)] object vItem, [In] int iColumn);
    }
    /// <summary>
    /// FolderItem representation
    /// </summary>
    /// <remarks>Declares only the members used, so calls go through IDispatch by DispId, not by vtable slot.</remarks>
    [ComImport, Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Name")]
    public interface FolderItem
    {
        /// <summary>Get/Set item's name</summary>
        [DispId(0)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)][DispId(0)] get; [DispId(0)][param: MarshalAs(UnmanagedType.BStr), In] set; }
    }
    #endregion
}
