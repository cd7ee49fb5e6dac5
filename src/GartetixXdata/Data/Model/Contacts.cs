/*
 * Defines the contact entities: companies, employees, departments and functions, their mail
 * addresses and phone numbers, and the per-project copies of companies and employees. Each copy
 * has a required ProjectID, an optional link back to its company or employee, and one UseStandard
 * flag per copied field. Departments link many-to-many to companies and to company copies through
 * the link tables named in Entities.OnModelCreating. The only logic is
 * Department.GetDefaultDepartment, which finds or creates the department with empty names and
 * saves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gartetix.GartetixX.Data
{
    public class Company : EntityBase
    {
        public int CompanyID { get; set; }

        public int? CompanyImageID { get; set; }

        public string CompanyShort { get; set; }

        /// <summary>
        /// A nullable company ID with no navigation mapped here; null means the company names no
        /// mother company.
        /// </summary>
        public int? MotherCompanyID { get; set; }

        /// <summary>
        /// This link is stored in the CompanyDepartments table. Department has no navigation back
        /// to Company.
        /// </summary>
        public virtual ICollection<Department> Departments { get; set; } = new List<Department>();
    }

    public class CompanyFunction : EntityBase
    {
        public int CompanyFunctionID { get; set; }

        /// <summary>
        /// A company function has two nullable owner IDs, one for a company and one for a project
        /// copy of a company, and FunctionID is required.
        /// </summary>
        public int? CompanyID { get; set; }

        public int? CompanyProjectDataID { get; set; }

        public int FunctionID { get; set; }

        public bool IsDefault { get; set; }
    }

    public class CompanyMailAddress : EntityBase
    {
        public int CompanyMailAddressID { get; set; }

        /// <summary>
        /// The mail addresses and phone numbers of a company each require the company's ID.
        /// </summary>
        public int CompanyID { get; set; }
    }

    public class CompanyTelephone : EntityBase
    {
        public int CompanyTelephoneID { get; set; }

        public int CompanyID { get; set; }
    }

    /// <summary>
    /// The per-project copy of a company, stored in the table "CompanyProjectDatas".
    /// </summary>
    public class CompanyProjectData : EntityBase
    {
        public int CompanyProjectDataID { get; set; }

        public int? BinaryImageID { get; set; }

        public string CompanyAddress { get; set; }

        public string CompanyCity { get; set; }

        public string CompanyCountry { get; set; }

        public string CompanyHomepage { get; set; }

        /// <summary>
        /// Nullable, so a copy can exist for a project without any Company row behind it.
        /// </summary>
        public int? CompanyID { get; set; }

        public bool CompanyIsDisabled { get; set; }

        public string CompanyLong { get; set; }

        public string CompanyPostBoxNumber { get; set; }

        public string CompanyPostBoxPostalCode { get; set; }

        public string CompanyPostalCode { get; set; }

        public string CompanyShort { get; set; }

        public string CompanyState { get; set; }

        public string CompanyUID { get; set; }

        public int? MotherCompanyID { get; set; }

        /// <summary>
        /// Required: every copy belongs to exactly one project.
        /// </summary>
        public int ProjectID { get; set; }

        /// <summary>
        /// There is one UseStandard flag for each copied field, down to UseStandardCompanyUID. Each
        /// flag is an independent boolean stored with the copy.
        /// </summary>
        public bool UseStandardCompanyAddress { get; set; }

        public bool UseStandardCompanyCity { get; set; }

        public bool UseStandardCompanyCountry { get; set; }

        public bool UseStandardCompanyDepartments { get; set; }

        public bool UseStandardCompanyFunctions { get; set; }

        public bool UseStandardCompanyHomepage { get; set; }

        public bool UseStandardCompanyImage { get; set; }

        public bool UseStandardCompanyLong { get; set; }

        public bool UseStandardCompanyMailAddresses { get; set; }

        public bool UseStandardCompanyPostBoxNumber { get; set; }

        public bool UseStandardCompanyPostBoxPostalCode { get; set; }

        public bool UseStandardCompanyPostalCode { get; set; }

        public bool UseStandardCompanyShort { get; set; }

        public bool UseStandardCompanyState { get; set; }

        public bool UseStandardCompanyTelephones { get; set; }

        public bool UseStandardCompanyUID { get; set; }

        /// <summary>
        /// Resolved through CompanyID; it stays null when CompanyID is null.
        /// </summary>
        public virtual Company Company { get; set; }
    }

    public class CompanyProjectDataMailAddress : EntityBase
    {
        public int CompanyProjectDataMailAddressID { get; set; }

        public int CompanyProjectDataID { get; set; }
    }

    public class CompanyProjectDataTelephone : EntityBase
    {
        public int CompanyProjectDataTelephoneID { get; set; }

        public int CompanyProjectDataID { get; set; }
    }

    public class Department : EntityBase
    {
        public int DepartmentID { get; set; }

        public string DepartmentLong { get; set; }

        public string DepartmentShort { get; set; }

        /// <summary>
        /// Stored in the CompanyProjectDataDepartments table, with the Department ID as the left
        /// key. CompanyProjectData has no collection of departments.
        /// </summary>
        public virtual ICollection<CompanyProjectData> CompanyProjectData { get; set; } = new List<CompanyProjectData>();

        /// <summary>
        /// The department with empty short and long names. It is created and saved when the
        /// context has none, so its ID can be used at once.
        /// </summary>
        public static Department GetDefaultDepartment(Entities aContext)
        {
            // The ?? operator treats null and "" alike, so a row with DepartmentShort null and
            // DepartmentLong "" matches. When several rows match, the first one the query returns
            // is used.
            Department lDefault = aContext.Departments.FirstOrDefault(s => (s.DepartmentShort ?? "") == "" && (s.DepartmentLong ?? "") == "");
            if (lDefault == null)
            {
                // A new default department is stored with "" rather than null, so it matches the
                // query above on the next call too.
                lDefault = new Department { DepartmentShort = "", DepartmentLong = "", CreationDate = DateTime.Now, LastModifiedDate = DateTime.Now };
                aContext.Departments.Add(lDefault);
                // SaveChanges saves every pending change of the context, not only this department.
                // Callers with unsaved work get it saved here as well.
                aContext.SaveChanges();
            }
            // The department returned is tracked by aContext and has its key set, whether it was
            // found or created.
            return lDefault;
        }
    }

    public class Employee : EntityBase
    {
        public int EmployeeID { get; set; }

        /// <summary>
        /// Both IDs are non-nullable ints, so an employee always refers to a company and to a
        /// department.
        /// </summary>
        public int CompanyID { get; set; }

        public int DepartmentID { get; set; }

        public int? EmployeeImageID { get; set; }

        public string EmployeeShort { get; set; }

        /// <summary>
        /// Filled through EmployeeMailAddress.EmployeeID by convention, as is the collection of
        /// telephones below.
        /// </summary>
        public virtual ICollection<EmployeeMailAddress> EmployeeMailAddresses { get; set; } = new List<EmployeeMailAddress>();

        public virtual ICollection<EmployeeTelephone> EmployeeTelephones { get; set; } = new List<EmployeeTelephone>();
    }

    public class EmployeeFunction : EntityBase
    {
        public int EmployeeFunctionID { get; set; }

        /// <summary>
        /// Like CompanyFunction: either owner ID may be null, and FunctionID is required.
        /// </summary>
        public int? EmployeeID { get; set; }

        public int? EmployeeProjectDataID { get; set; }

        public int FunctionID { get; set; }

        public bool IsDefault { get; set; }
    }

    public class EmployeeMailAddress : EntityBase
    {
        public int EmployeeMailAddressID { get; set; }

        public int EmployeeID { get; set; }
    }

    public class EmployeeTelephone : EntityBase
    {
        public int EmployeeTelephoneID { get; set; }

        public int EmployeeID { get; set; }
    }

    /// <summary>
    /// The per-project copy of an employee, stored in the table "EmployeeProjectDatas". It always
    /// belongs to a project, to a company copy and to a department, but the Employee behind it is
    /// optional.
    /// </summary>
    public class EmployeeProjectData : EntityBase
    {
        public int EmployeeProjectDataID { get; set; }

        public int? BinaryImageID { get; set; }

        /// <summary>
        /// Required, and points at the company copy, not at Company. A new employee copy needs an
        /// existing CompanyProjectData row.
        /// </summary>
        public int CompanyProjectDataID { get; set; }

        public int DepartmentID { get; set; }

        public string EmployeeAbbreviation { get; set; }

        public string EmployeeDisplayFormat { get; set; }

        public string EmployeeFirstName { get; set; }

        public string EmployeeGender { get; set; }

        /// <summary>
        /// Nullable, so an employee copy can exist in a project without an Employee row.
        /// </summary>
        public int? EmployeeID { get; set; }

        public bool EmployeeIsDisabled { get; set; }

        public string EmployeeLastName { get; set; }

        public string EmployeePostTitle { get; set; }

        public string EmployeeShort { get; set; }

        public string EmployeeTitle { get; set; }

        public string EmployeeTitleIntern { get; set; }

        public int ProjectID { get; set; }

        /// <summary>
        /// An ordering number; no code here keeps it unique.
        /// </summary>
        public int SortingNumber { get; set; }

        /// <summary>
        /// These UseStandard flags mirror the ones on CompanyProjectData, one for each copied
        /// field.
        /// </summary>
        public bool UseStandardCompanyDepartment { get; set; }

        public bool UseStandardEmployeeAbbreviation { get; set; }

        public bool UseStandardEmployeeFirstName { get; set; }

        public bool UseStandardEmployeeFunctions { get; set; }

        public bool UseStandardEmployeeGender { get; set; }

        public bool UseStandardEmployeeImage { get; set; }

        public bool UseStandardEmployeeLastName { get; set; }

        public bool UseStandardEmployeeMailAddresses { get; set; }

        public bool UseStandardEmployeeShort { get; set; }

        public bool UseStandardEmployeeTitle { get; set; }

        public bool UseStandardEmployeeTitleIntern { get; set; }

        /// <summary>
        /// Resolved through CompanyProjectDataID, so the navigation is filled whenever the row is
        /// loaded lazily.
        /// </summary>
        public virtual CompanyProjectData CompanyProjectData { get; set; }

        /// <summary>
        /// Resolved through the nullable EmployeeID; it stays null when the copy has no employee.
        /// </summary>
        public virtual Employee Employee { get; set; }

        /// <summary>
        /// Stored in the EmployeeProjectDataEmployeeProjectDataGroups table. A group has no
        /// navigation to its members.
        /// </summary>
        public virtual ICollection<EmployeeProjectDataGroup> EmployeeProjectDataGroups { get; set; } = new List<EmployeeProjectDataGroup>();

        public virtual ICollection<EmployeeProjectDataMailAddress> EmployeeProjectDataMailAddresses { get; set; } = new List<EmployeeProjectDataMailAddress>();

        public virtual ICollection<EmployeeProjectDataTelephone> EmployeeProjectDataTelephones { get; set; } = new List<EmployeeProjectDataTelephone>();
    }

    public class EmployeeProjectDataGroup : EntityBase
    {
        public int EmployeeProjectDataGroupID { get; set; }

        /// <summary>
        /// Both IDs of a group are nullable, so a group may refer to a project, a report, both or
        /// neither.
        /// </summary>
        public int? ProjectID { get; set; }

        public int? ReportID { get; set; }
    }

    public class EmployeeProjectDataMailAddress : EntityBase
    {
        public int EmployeeProjectDataMailAddressID { get; set; }

        public int EmployeeProjectDataID { get; set; }
    }

    public class EmployeeProjectDataTelephone : EntityBase
    {
        public int EmployeeProjectDataTelephoneID { get; set; }

        public int EmployeeProjectDataID { get; set; }
    }

    public class Function : EntityBase
    {
        public int FunctionID { get; set; }

        public string FunctionLong { get; set; }

        public string FunctionShort { get; set; }

        /// <summary>
        /// Free text, with no enum behind it in these classes.
        /// </summary>
        public string FunctionType { get; set; }

        public bool IsArchived { get; set; }

        /// <summary>
        /// Nullable, as on Attribute, so a function can exist without a project.
        /// </summary>
        public int? ProjectID { get; set; }
    }
}
