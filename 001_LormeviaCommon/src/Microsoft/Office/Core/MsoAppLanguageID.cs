/*
 * Selectors for the LanguageSettings indexer: the install, UI, help, executable-mode and previous
 * UI languages.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core;

[TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoAppLanguageID")]
public enum MsoAppLanguageID
{
	msoLanguageIDInstall = 1,
	msoLanguageIDUI = 2,
	msoLanguageIDHelp = 3,
	msoLanguageIDExeMode = 4,
	msoLanguageIDUIPrevious = 5
}
