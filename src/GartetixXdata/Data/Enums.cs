namespace Gartetix.GartetixX.Data
{
    /// <summary>
    /// Data type of an attribute. The import files each use their own names for the types; names
    /// of one role share a value. Values 0 and 1 always hold an AttributeOptionID as text, value 9
    /// does so when options were mapped (the SQL of the site inspection export reads the same three
    /// values), and value 2 is the file-like type that project import leaves out.
    /// </summary>
    public enum AttributeDataType
    {
        DropDown = 0,
        Select = DropDown,
        Single = DropDown,
        ControlledList = DropDown,
        SingleSelected = DropDown,
        ENUMERATION = DropDown,
        Date = DropDown,
        DateTime = DropDown,
        Decimal = DropDown,
        Double = DropDown,
        DataTypeDropDown = DropDown,
        IntegerPicklist = DropDown,
        DropDownSingle = DropDown,
        Options = DropDown,
        String = DropDown,
        DROPDOWN = DropDown,
        Report = DropDown,
        TextList = DropDown,

        CheckBox = 1,
        Multiple = CheckBox,
        Integer = CheckBox,
        MULTIENUMERATION = CheckBox,
        SELECTABLE = CheckBox,
        DecimalSingle = CheckBox,
        Int = CheckBox,
        Text = CheckBox,
        DataTypeListBox = CheckBox,
        TextPicklist = CheckBox,
        FilterChoice = CheckBox,
        List = CheckBox,
        CHECKBOX = CheckBox,
        Element = CheckBox,
        Formula = CheckBox,

        FILE = 2,
        Files = FILE,
        CalculatedField = FILE,
        EIDVerification = FILE,
        CONTACT = FILE,
        Report_Comment = FILE,
        FlagIcon = FILE,
        DocumentManager = FILE,
        Image = FILE,

        MultilineText = 9,
        AttributeOption = MultilineText,
        Any = MultilineText,
        Attribute = MultilineText,
        Boolean = MultilineText,
        DataTypeCheckboxList = MultilineText,
        DropDownList = MultilineText,
        DropDownMulti = MultilineText,
        FILE_LINK = MultilineText,
        Hierarchical = MultilineText,
        MultiOptions = MultilineText,
        MultiSelect = MultilineText,
        NumberList = MultilineText,
        ObjectReference = MultilineText,
        Option = MultilineText,
        PIPE = MultilineText,
        Relationship = MultilineText,
        Selection = MultilineText,
        TABLE = MultilineText,
    }

    public enum ReportItemStatusType
    {
        Completed,
        Request,
        Overview,
    }

    public enum Alignment
    {
        Right,
    }

    [System.Flags]
    public enum BasicProjectRight
    {
        Edit_Project = 1,
    }

    public enum ProjectImport_Type
    {
        Project_AsNew,
        As_New_Folders,
        ReplaceAllData,
        Update,
        OverwriteExisting,
    }

    public enum OfflineModeImportReturnValue
    {
        Imported,
        LocksNotFound,
        NoLaptopDatabaseFound,
    }

    public enum ErrorCodes
    {
        NonValidOperationException = 1,
        GartetixXExport_Import_LaptopMode_Reports_CreatedReportsStillFileledButNoValidReportFoundtoBeAdded = 2,
    }
}
