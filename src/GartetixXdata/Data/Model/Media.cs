/*
 * Entity classes for stored files, images, plans and markers, each carrying the audit columns of
 * EntityBase and referring to other records only through integer ID properties. DocumentBase is
 * the shared base for document records that point at a BinaryDocument through BinaryDocumentID and
 * its navigation, with each subtype supplying the key it is stored under.
 */
using System.Collections.Generic;

namespace Gartetix.GartetixX.Data
{
    public class BinaryDocument : EntityBase
    {
        public int BinaryDocumentID { get; set; }

        /// <summary>
        /// Null when no modified copy exists. An empty but non-null array still counts as a
        /// modified copy, because the fallback below uses ?? and so tests only for null.
        /// </summary>
        public byte[] ModifiedDocument { get; set; }

        /// <summary>
        /// The modified document where one is stored, otherwise the original.
        /// </summary>
        public byte[] ModifiedOrOriginalDocument => ModifiedDocument ?? OriginalDocument;

        public byte[] OriginalDocument { get; set; }
    }

    public class BinaryImage : EntityBase
    {
        public int BinaryImageID { get; set; }
    }

    public abstract class DocumentBase : EntityBase
    {
        public int? BinaryDocumentID { get; set; }

        public string DocumentNameWithExtension { get; set; }

        /// <summary>
        /// Lets code that handles any DocumentBase read the record's key without knowing the
        /// subtype, as ReportItemDocument returns ReportItemDocumentID.
        /// </summary>
        public abstract int ID { get; }

        public bool StoredInDatabase { get; set; }

        public virtual BinaryDocument BinaryDocument { get; set; }
    }

    public class Image : EntityBase
    {
        public int ImageID { get; set; }

        public int? BinaryImageID { get; set; }

        public int ImageCollectionID { get; set; }
    }

    public class ImageCollection : EntityBase
    {
        public int ImageCollectionID { get; set; }

        public string CollectionShort { get; set; }

        public int FolderID { get; set; }

        public virtual ICollection<Plan> Plans { get; set; } = new List<Plan>();
    }

    public class Plan : EntityBase
    {
        public int PlanID { get; set; }

        public int DefaultPlanVersionID { get; set; }

        public int PlanCollectionID { get; set; }
    }

    public class PlanCollection : EntityBase
    {
        public int PlanCollectionID { get; set; }

        public string CollectionShort { get; set; }

        public int FolderID { get; set; }
    }

    public class PlanVersion : EntityBase
    {
        public int PlanVersionID { get; set; }

        public int? BinaryImageID { get; set; }

        public int PlanID { get; set; }
    }

    public class Marker : EntityBase
    {
        public int MarkerID { get; set; }

        public int PlanVersionID { get; set; }
    }
}
