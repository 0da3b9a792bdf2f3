' Stand-in for Microsoft Excel's (Office's) interop assembly: declarations only, the members this project calls.
' Values are those of Excel's type library. An enum the code only names as a type still needs one member in VB:
' that member is its plainest value.

Namespace Microsoft.Office.Interop.Excel

    Public Enum XlApplicationInternational
        xlDecimalSeparator = 3
        xlThousandsSeparator = 4
        xlListSeparator = 5
        xlUpperCaseRowLetter = 6
        xlUpperCaseColumnLetter = 7
        xlLeftBracket = 10
        xlRightBracket = 11
        xlLeftBrace = 12
        xlRightBrace = 13
        xlColumnSeparator = 14
        xlRowSeparator = 15
        xlDateSeparator = 17
        xlTimeSeparator = 18
        xlYearCode = 19
        xlMonthCode = 20
        xlDayCode = 21
        xlHourCode = 22
        xlMinuteCode = 23
        xlSecondCode = 24
        xlCurrencyCode = 25
        xlGeneralFormatName = 26
        xlDateOrder = 32
        xlMonthLeadingZero = 41
        xlDayLeadingZero = 42
        xl4DigitYears = 43
        xlMDY = 44
        xlTimeLeadingZero = 45
    End Enum

    Public Enum XlBordersIndex
        xlDiagonalDown = 5
        xlDiagonalUp = 6
        xlEdgeLeft = 7
        xlEdgeTop = 8
        xlEdgeBottom = 9
        xlEdgeRight = 10
        xlInsideVertical = 11
        xlInsideHorizontal = 12
    End Enum

    Public Enum XlBorderWeight
        xlThin = 2
    End Enum

    Public Enum XlCalculation
        xlCalculationManual = -4135
    End Enum

    Public Enum XlCellType
        xlCellTypeAllValidation = -4174
        xlCellTypeFormulas = -4123
        xlCellTypeConstants = 2
        xlCellTypeVisible = 12
    End Enum

    Public Enum XlColorIndex
        xlColorIndexAutomatic = -4105
    End Enum

    ''' <summary>
    ''' Excel's XlDirection also has xlDown (-4121) and xlToRight (-4161). This stub names only the
    ''' upward and leftward directions for Range.End.
    ''' </summary>
    Public Enum XlDirection
        xlUp = -4162
        xlToLeft = -4159
    End Enum

    Public Enum XlDVAlertStyle
        xlValidAlertStop = 1
    End Enum

    Public Enum XlDVType
        xlValidateWholeNumber = 1
        xlValidateDecimal = 2
        xlValidateList = 3
        xlValidateDate = 4
        xlValidateTime = 5
        xlValidateTextLength = 6
        xlValidateCustom = 7
    End Enum

    Public Enum XlFormatConditionOperator
        xlBetween = 1
        xlNotBetween = 2
        xlEqual = 3
        xlNotEqual = 4
        xlGreater = 5
        xlLess = 6
        xlGreaterEqual = 7
        xlLessEqual = 8
    End Enum

    Public Enum XlHAlign
        xlHAlignGeneral = 1
        xlHAlignCenterAcrossSelection = 7
        xlHAlignCenter = -4108
        xlHAlignLeft = -4131
        xlHAlignRight = -4152
    End Enum

    Public Enum XlLineStyle
        xlLineStyleNone = -4142
        xlContinuous = 1
    End Enum

    Public Enum XlMousePointer
        xlWait = 2
        xlDefault = -4143
    End Enum

    Public Enum XlPattern
        xlPatternNone = -4142
    End Enum

    Public Enum XlReferenceStyle
        xlR1C1 = -4150
        xlA1 = 1
    End Enum

    Public Enum XlSheetVisibility
        xlSheetVisible = -1
    End Enum

    Public Enum XlUnderlineStyle
        xlUnderlineStyleNone = -4142
    End Enum

    Public Enum XlVAlign
        xlVAlignTop = -4160
    End Enum

    Public Enum XlWindowView
        xlNormalView = 1
    End Enum

    Public Enum XlPasteType
        xlPasteAll = -4104
        xlPasteFormats = -4122
    End Enum

End Namespace
