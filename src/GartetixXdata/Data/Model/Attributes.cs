/*
 * Defines the attribute entities: an Attribute with its data type, names, kind flags, optional
 * project and ordered options, and the values that records of each kind hold for an attribute.
 * AttributeValue carries the shared part of a value: the attribute, an optional option and the
 * text. Each subclass adds its own key and the ID of the record that owns the value. These classes
 * hold data only; no method here reads or writes them.
 */
using System;
using System.Collections.Generic;

namespace Gartetix.GartetixX.Data
{
    public class Attribute : EntityBase
    {
        public int AttributeID { get; set; }

        /// <summary>
        /// Many AttributeDataType names share one number, Select and DropDown both being 0, for
        /// example, so compare by value rather than by the name the enum gives back.
        /// </summary>
        public AttributeDataType AttributeDataType { get; set; }

        public string AttributeLong { get; set; }

        public string AttributeShort { get; set; }

        public bool IsArchived { get; set; }

        /// <summary>
        /// The Is* flags are independent booleans, so one attribute can have several of them set at
        /// once.
        /// </summary>
        public bool IsCompany { get; set; }

        public bool IsEmployee { get; set; }

        public bool IsFolder { get; set; }

        public bool IsImage { get; set; }

        public bool IsImageCollection { get; set; }

        public bool IsMandatory { get; set; }

        public bool IsPlan { get; set; }

        public bool IsPlanCollection { get; set; }

        public bool IsProject { get; set; }

        public bool IsReport { get; set; }

        public bool IsReportItem { get; set; }

        public string PrintAttributeLong { get; set; }

        public string PrintAttributeShort { get; set; }

        public string PrintOptionLong { get; set; }

        public string PrintOptionShort { get; set; }

        /// <summary>
        /// Nullable here, unlike ProjectAttributeValue.ProjectID, so an attribute can exist without
        /// a project.
        /// </summary>
        public int? ProjectID { get; set; }

        public int SortingNumber { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new Attribute can have options added before it is saved.
        /// Being virtual, the property lets Entity Framework load it lazily through a proxy.
        /// </summary>
        public virtual ICollection<AttributeOption> AttributeOptions { get; set; } = new List<AttributeOption>();
    }

    public class AttributeOption : EntityBase
    {
        public int AttributeOptionID { get; set; }

        /// <summary>
        /// The foreign key to the owning Attribute; Entity Framework fills
        /// Attribute.AttributeOptions from it.
        /// </summary>
        public int AttributeID { get; set; }

        public string AttributeOptionLong { get; set; }

        public string AttributeOptionShort { get; set; }

        public int SortingNumber { get; set; }
    }

    public abstract class AttributeValue : EntityBase
    {
        public int AttributeID { get; set; }

        /// <summary>
        /// Nullable: a value row may refer to no option at all.
        /// </summary>
        public int? AttributeOptionID { get; set; }

        /// <summary>
        /// For a drop-down attribute, choosing option 42 stores the text "42" here, not the
        /// option's long or short name.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Resolved through AttributeID by naming convention, and loaded lazily because it is
        /// virtual.
        /// </summary>
        public virtual Attribute Attribute { get; set; }
    }

    public class CompanyAttributeValue : AttributeValue
    {
        public int CompanyAttributeValueID { get; set; }

        /// <summary>
        /// Both owner IDs of a company value are nullable. A row may refer to a company, to a
        /// project's copy of one, or to both, and nothing here requires either to be set.
        /// </summary>
        public int? CompanyID { get; set; }

        public int? CompanyProjectDataID { get; set; }
    }

    public class EmployeeAttributeValue : AttributeValue
    {
        public int EmployeeAttributeValueID { get; set; }

        public int? EmployeeID { get; set; }

        /// <summary>
        /// The employee counterpart of CompanyAttributeValue: both owner IDs are nullable and
        /// neither is required.
        /// </summary>
        public int? EmployeeProjectDataID { get; set; }
    }

    public class FolderAttributeValue : AttributeValue
    {
        public int FolderAttributeValueID { get; set; }

        /// <summary>
        /// From here on each value type has exactly one owner ID, and it is not nullable.
        /// </summary>
        public int FolderID { get; set; }
    }

    public class ImageAttributeValue : AttributeValue
    {
        public int ImageAttributeValueID { get; set; }

        public int ImageID { get; set; }
    }

    public class ImageCollectionAttributeValue : AttributeValue
    {
        public int ImageCollectionAttributeValueID { get; set; }

        public int ImageCollectionID { get; set; }
    }

    public class MarkerAttributeValue : AttributeValue
    {
        public int MarkerAttributeValueID { get; set; }

        public int MarkerID { get; set; }
    }

    public class PlanAttributeValue : AttributeValue
    {
        public int PlanAttributeValueID { get; set; }

        public int PlanID { get; set; }
    }

    public class PlanCollectionAttributeValue : AttributeValue
    {
        public int PlanCollectionAttributeValueID { get; set; }

        public int PlanCollectionID { get; set; }
    }

    public class ProjectAttributeValue : AttributeValue
    {
        public int ProjectAttributeValueID { get; set; }

        public int ProjectID { get; set; }
    }

    public class QRCodeAttributeValue : AttributeValue
    {
        public int QRCodeAttributeValueID { get; set; }

        public int QRCodeID { get; set; }
    }

    public class ReportAttributeValue : AttributeValue
    {
        public int ReportAttributeValueID { get; set; }

        public int ReportID { get; set; }
    }

    public class ReportCollectionAttributeValue : AttributeValue
    {
        public int ReportCollectionAttributeValueID { get; set; }

        public int ReportCollectionID { get; set; }
    }

    public class ReportItemAttributeValue : AttributeValue
    {
        public int ReportItemAttributeValueID { get; set; }

        /// <summary>
        /// Only report item values carry this extra nullable date; it is independent of the
        /// LastModifiedDate of the base type.
        /// </summary>
        public DateTime? LastModifiedDatePublic { get; set; }

        public int ReportItemID { get; set; }
    }
}
