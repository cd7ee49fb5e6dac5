using System;

namespace Gartetix.GartetixX.Data
{
    /// <summary>
    /// Audit and laptop-mode columns that every record carries.
    /// </summary>
    public abstract class EntityBase
    {
        public int? CreatedByID { get; set; }

        public int? LastModifiedByID { get; set; }

        public int? DeletedByID { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime LastModifiedDate { get; set; }

        public DateTime? DeletionDate { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// Set on the laptop for records created there while offline.
        /// </summary>
        public bool CreatedInLaptopMode { get; set; }

        /// <summary>
        /// Set on the laptop for records changed there while offline.
        /// </summary>
        public bool ChangedInLaptopMode { get; set; }
    }
}
