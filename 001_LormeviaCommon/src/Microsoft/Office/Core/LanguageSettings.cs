/*
 * COM interface that gives Office's language ID for a chosen application language setting, read
 * through an indexer named LanguageID.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Office.Core;

[Guid("000C0353-0000-0000-C000-000000000046")]
[TypeIdentifier]
[ComImport]
public interface LanguageSettings : _IMsoDispObj
{
	[DispId(1)]
	[IndexerName("LanguageID")]
	int this[[In] MsoAppLanguageID Id] { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1)] get; }

}
