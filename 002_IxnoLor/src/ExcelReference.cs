using Lormevia.Common;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace IxnoLor
{
    /// <summary>
    /// A helper struct to parse Excel references and rebuild them
    /// </summary>
    internal struct ExcelReference
    {
        /// <summary>
        /// The prefix for fully qualified Excel references including location (sheet and book) abbreviation
        /// </summary>
        public const string BookNameAbbreviation = "...";

        /// <summary>
        /// "[book]sheet:sheet2!" or empty if no book or sheet is given
        /// </summary>
        public string LocationPrefix { get; private set; }

        /// <summary>
        /// Book's relative path or empty if none given (no book or local book)
        /// </summary>
        /// <value>
        /// Relative path with no file name or filename without path (never a combination of both)
        /// </value>
        public string Path { get; private set; }

        /// <summary>
        /// Book name or empty if none given
        /// </summary>
        public string Book { get; private set; }

        /// <summary>
        /// Sheet name or empty if none given
        /// </summary>
        public string Sheet { get; private set; }

        /// <summary>
        /// Second sheet name in 3D references or empty if not a 3D reference
        /// </summary>
        public string Sheet2 { get; private set; }

        /// <summary>
        /// `!`-excluded name part
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Indicates whether reference is empty
        /// </summary>
        public bool IsEmpty
        {
            // The default struct has a null Name; the constructor and FromParts always set a
            // non-null Name.
            get { return Name == null; }
        }

        /// <summary>
        /// Indicates whether reference exists in another book
        /// </summary>
        /// <remarks>
        /// Always false for an empty reference regardless of book name
        /// </remarks>
        public bool IsExternal
        {
            // The IsEmpty check comes first because a default struct has a null Book, which is not
            // equal to "".
            get { return !IsEmpty && Book != ""; }
        }

        /// <summary>
        /// Indicates whether reference exists in another sheet in the same book
        /// </summary>
        /// <param name="context">Parsing context used to figure out active sheet name. Pass `null`
        /// if `Sheet` is not empty. It is not required for 3D references</param>
        /// <remarks>
        /// Always false for an empty reference. Value may be false for external references - such a reference may have
        /// empty sheet names. Value is always true for 3D references (when `Sheet2` is defined)
        /// </remarks>
        /// <seealso cref="IsExternal"/>
        public bool IsInterSheet(IParsingContext context = null)
        {
            // With a null context any non-empty Sheet counts as inter-sheet.
            return !IsEmpty && (Sheet2 != "" || Sheet != "" && Sheet != context?.SheetName);
        }

        /// <summary>
        /// Indicates whether reference is a local reference. A reference is local when only references a name
        /// in the local sheet
        /// </summary>
        /// <param name="context">Parsing context used to figure out active sheet name. Pass `null`
        /// when `Sheet` is empty</param>
        /// <remarks>Always false for an empty reference. Always false for a 3D-reference</remarks>
        public bool IsLocal(IParsingContext context = null)
        {
            // With a null context only an empty Sheet counts as local.
            return !IsEmpty && Sheet2 == "" && (Sheet == "" || Sheet == context?.SheetName);
        }

        /// <summary>
        /// Indicates whether a 3D reference. Same as `Sheet2 != ""`
        /// </summary>
        public bool Is3D
        {
            get { return !IsEmpty && Sheet2 != ""; }
        }

        /// <summary>
        /// Indicates whether a sheet or book have been explicitly specified
        /// </summary>
        public bool IncludesLocation
        {
            get { return !IsEmpty && LocationPrefix != ""; }
        }

        /// <summary>
        /// Forms the reference back from parts
        /// </summary>
        public string Formula
        {
            get { return IsEmpty ? null : LocationPrefix + Name; }
        }

        /// <summary>
        /// Forms an Excel reference back from parts
        /// </summary>
        public override string ToString()
        {
            return Formula;
        }

        /// <summary>
        /// An empty reference object
        /// </summary>
        public static ExcelReference Empty { get { return new ExcelReference(); } }

        /// <summary>
        /// Parses an Excel reference object from the formula
        /// </summary>
        /// <param name="formula">The Excel reference formula to parse</param>
        /// <param name="context">Parsing context to resolve book, sheet provided names in
        /// <paramref name="formula"/> is ambiguous</param>
        /// <see cref="Name"/>
        public ExcelReference(string formula, IParsingContext context)
        {
            // The leading "=" is removed before the blank check, so "=" alone throws.
            if (formula?.StartsWith("=") == true)
                formula = formula.Substring(1);
            if (String.IsNullOrWhiteSpace(formula))
                throw new UnexpectedException("Cannot construct an excel reference from an empty formula");
            // An error literal is kept whole as Name; -1 makes Substring(0) return the full
            // formula.
            int iName = CVErrHelpers.FromString(formula) != CVErr.Empty ? -1 : ParsingHelpers.FindOneOfCharacters(formula, "!");
            Name = formula.Substring(iName + 1);
            LocationPrefix = "";
            Path = "";
            Book = "";
            Sheet = "";
            Sheet2 = "";
            if (iName >= 0)
            {
                // LocationPrefix keeps the original text, including quotes and "!", and is not
                // rebuilt.
                LocationPrefix = formula.Substring(0, iName+1);
                string locationName = LocationPrefix.Substring(0, LocationPrefix.Length-1);
                // Outer quotes are removed and doubled quotes are turned back into single ones.
                if (locationName.StartsWith("'") && locationName.EndsWith("'"))
                    locationName = locationName.Substring(1, locationName.Length-2).Replace("''", "'");
                int iLastIndex = locationName.Length;
                // The scan runs from the end, and each delimiter ends the segment up to
                // iLastIndex, e.g. "dir\[Book.xlsx]Sheet1:Sheet3" gives Sheet2 "Sheet3", Sheet
                // "Sheet1", Book "Book.xlsx", Path "dir\".
                for (int i = locationName.Length - 1; i >= 0; i--)
                {
                    if (locationName[i] == ':')
                    {
                        Sheet2 = locationName.Substring(i+1, iLastIndex - i - 1);
                        iLastIndex = i;
                    }
                    else if (locationName[i] == ']')
                    {
                        Sheet = locationName.Substring(i+1, iLastIndex - i - 1);
                        iLastIndex = i;
                    }
                    else if (locationName[i] == '[')
                    {
                        Book = locationName.Substring(i+1, iLastIndex - i - 1);
                        if (i > 0)
                            Path = locationName.Substring(0, i);
                        // The scan stops at '[', so a colon further left, such as a drive letter
                        // in the path, is never taken as a 3D separator.
                        break;
                    }
                    else if (locationName[i] == '\\' || locationName[i] == '/')
                    {
                        // Without brackets the text after the last slash is the book, e.g.
                        // "dir/Book.xlsx" gives Path "dir/" and Book "Book.xlsx".
                        Path = locationName.Substring(0, i + 1);
                        if (Book != "")
                            break;
                        Book = locationName.Substring(i+1, iLastIndex - i - 1);
                        break;
                    }
                }
                // With no brackets or slash the remaining text is the sheet, e.g. "Sheet1:Sheet3"
                // gives Sheet "Sheet1" and Sheet2 "Sheet3".
                if (Sheet == "" && Book == "")
                    Sheet = locationName.Substring(0, iLastIndex);
                // This runs only with a context; with null, GetBook is never called and the text
                // stays a sheet name.
                if (Book == "" && Sheet != "" && context?.GetSheet("", Sheet) == null && context?.GetBook(Sheet) != null)
                {
                    // Book's name was specified without [], i.e. as `Book!Name`
                    Book = Sheet;
                    Sheet = "";
                }
            }
        }

        /// <summary>
        /// Rebuilds `LocationPrefix` from the reference parts after they were changed
        /// </summary>
        private void RebuildLocation()
        {
            // With neither book nor sheet, a Path or Sheet2 on its own is dropped from the prefix.
            if (Book == "" && Sheet == "")
            {
                LocationPrefix = "";
                return;
            }
            StringBuilder builder = new StringBuilder();
            if (Book != "")
            {
                builder.Append(this.Path);
                // A book without a sheet is written bare, e.g. "dir\Book.xlsx!"; with a sheet it
                // is bracketed, e.g. "dir\[Book.xlsx]Sheet1!".
                if (Sheet == "")
                    builder.Append(Book);
                else
                {
                    builder.Append('[');
                    builder.Append(Book);
                    builder.Append(']');
                }
            }
            if (Sheet != "")
            {
                builder.Append(Sheet);
                // Sheet2 is written only together with Sheet.
                if (Sheet2 != "")
                {
                    builder.Append(':');
                    builder.Append(Sheet2);
                }
            }
            string location = builder.ToString();
            // Quotes are added whenever a path is present or any part has a character other than a
            // word character or dot, e.g. "My Sheet" becomes "'My Sheet'!"; embedded quotes are
            // doubled.
            if (Path != "" || Book != "" && Regex.IsMatch(Book, @"[^\w\.]") || Sheet != "" && Regex.IsMatch(Sheet, @"[^\w\.]") || Sheet2 != "" && Regex.IsMatch(Sheet2, @"[^\w\.]"))
                location = "'" + location.Replace("'", "''") + "'";
            LocationPrefix = location + "!";
        }

        /// <summary>
        /// Composes a new Excel reference from the provided components
        /// </summary>
        /// <param name="path">Book path including ending slash</param>
        /// <param name="book">Book name</param>
        /// <param name="sheet">Sheet name</param>
        /// <param name="sheet2">End of the sheet range or `null` if not a 3D reference</param>
        /// <param name="name">The target entity name</param>
        /// <remarks>Empty strings and `null`s are accepted for all but `name` parameter.
        /// </remarks>
        /// <exception cref="UnexpectedException">If provided `name` is an empty string or `null`</exception>
        public static ExcelReference FromParts(string path, string book, string sheet, string sheet2, string name)
        {
            if (String.IsNullOrEmpty(name))
                throw new UnexpectedException("Cannot assign an empty name to Excel reference.");
            ExcelReference result = new ExcelReference() {
                Path = path ?? "",
                Book = book ?? "",
                Sheet = sheet ?? "",
                Sheet2 = sheet2 ?? "",
                Name = name
            };
            result.RebuildLocation();
            return result;
        }
        /// <summary>
        /// Creates a copy of the existing Excel reference with the changed location (path, book, sheet and 3D sheet)
        /// </summary>
        /// <param name="newBook">New book name replacing existing one</param>
        /// <param name="newSheet">New sheet name replacing existing one</param>
        /// <param name="newSheet2">New ending of the 3D-reference sheet range or `""` if setting to normal reference</param>
        /// <param name="newPath">New book path including ending slash</param>
        /// <remarks>Any omitted pararameter is taken from the object on which this method was called, i.e.
        /// replaced with the existing value of that object. If `newSheet2` parameter is omitted, `newSheet` specification
        /// also sets the value `newSheet2 = ""` resetting the existing value. Likewise, if `newPath` is omitted,
        /// `newBook` specification resets the path.
        /// </remarks>
        /// <exception cref="UnexpectedException">If the object on which this function is called is empty (no entity name specified)</exception>
        public ExcelReference ChangeLocation(string newBook = null, string newSheet = null, string newSheet2 = null, string newPath = null)
        {
            if (IsEmpty) throw new UnexpectedException("Cannot change an empty reference");
            // Passing "" clears a part, while null keeps it, subject to the path and Sheet2 resets
            // described above.
            return ExcelReference.FromParts(newPath ?? (newBook == null ? this.Path : ""), newBook ?? this.Book, newSheet ?? this.Sheet,
                    newSheet2 ?? (newSheet == null ? this.Sheet2 : ""), this.Name);
        }
        /// <summary>
        /// Changes the Excel reference entity name preserving the location part of the reference
        /// </summary>
        /// <param name="newName">The new name</param>
        public ExcelReference ChangeName(string newName)
        {
            if (IsEmpty) throw new UnexpectedException("Cannot change an empty reference");
            if (String.IsNullOrEmpty(newName))
                throw new UnexpectedException("Cannot assign an empty name to Excel reference.");
            // The struct is copied and only Name changes; LocationPrefix still matches the
            // unchanged location, so it is not rebuilt.
            var result = this;
            result.Name = newName;
            return result;
        }        
    }
}
