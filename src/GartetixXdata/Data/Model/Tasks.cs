/*
 * Entity classes for tasks and the rows around them. All of them derive from EntityBase except
 * TaskItemDocument, which derives from DocumentBase, and each holds its own integer key plus the
 * integer IDs of the rows it refers to. TaskItem stores its priority, status and type as IDs, and
 * their lookup classes each carry a Name and an IsDefault flag. Comments, documents, images,
 * involved entries and log rows carry the TaskItemID of their task, and documents and images may
 * also carry a comment ID. In a TaskWatchItem, every reference except UserID is nullable.
 */
using System;
using System.Collections.Generic;

namespace Gartetix.GartetixX.Data
{
    public class TaskItem : EntityBase
    {
        public int TaskItemID { get; set; }

        public DateTime EndDateTime { get; set; }

        public int ProjectID { get; set; }

        public DateTime StartDateTime { get; set; }

        public string Subject { get; set; }

        public int TaskItemPriorityID { get; set; }

        public int TaskItemStatusID { get; set; }

        public int TaskItemTypeID { get; set; }

        /// <summary>
        /// Each of these collections starts as an empty List, so a new TaskItem's related rows
        /// enumerate as empty rather than null unless a caller assigns null. Being virtual lets
        /// Entity Framework proxies override them.
        /// </summary>
        public virtual ICollection<ReportItem> ReportItems { get; set; } = new List<ReportItem>();

        public virtual ICollection<TaskItemInvolved> TaskItemInvolvedEntities { get; set; } = new List<TaskItemInvolved>();

        public virtual ICollection<User> Users { get; set; } = new List<User>();
    }

    public class TaskItemComment : EntityBase
    {
        public int TaskItemCommentID { get; set; }

        public int TaskItemID { get; set; }
    }

    public class TaskItemDocument : DocumentBase
    {
        public int TaskItemDocumentID { get; set; }

        public int? TaskItemCommentID { get; set; }

        public int TaskItemID { get; set; }

        /// <summary>
        /// ID is computed and has no setter, so code that works through DocumentBase reads the
        /// TaskItemDocumentID, and changing that key changes ID with it.
        /// </summary>
        public override int ID => TaskItemDocumentID;
    }

    public class TaskItemImage : EntityBase
    {
        public int TaskItemImageID { get; set; }

        public int? BinaryImageID { get; set; }

        public int? TaskItemCommentID { get; set; }

        public int TaskItemID { get; set; }
    }

    public class TaskItemInvolved : EntityBase
    {
        public int TaskItemInvolvedID { get; set; }

        public int? CompanyProjectDataID { get; set; }

        public int? EmployeeProjectDataGroupID { get; set; }

        public int? EmployeeProjectDataID { get; set; }

        public int TaskItemID { get; set; }
    }

    public class TaskItemLog : EntityBase
    {
        public int TaskItemLogID { get; set; }

        public int TaskItemID { get; set; }
    }

    public class TaskItemPriority : EntityBase
    {
        public int TaskItemPriorityID { get; set; }

        public bool IsDefault { get; set; }

        public string Name { get; set; }
    }

    public class TaskItemStatus : EntityBase
    {
        public int TaskItemStatusID { get; set; }

        public bool IsDefault { get; set; }

        public string Name { get; set; }
    }

    public class TaskItemType : EntityBase
    {
        public int TaskItemTypeID { get; set; }

        public bool IsDefault { get; set; }

        public string Name { get; set; }
    }

    public class TaskWatchItem : EntityBase
    {
        public int TaskWatchItemID { get; set; }

        public int? AttributeID { get; set; }

        public int? AttributeOptionID { get; set; }

        public int? CompanyID { get; set; }

        public int? CompanyProjectDataID { get; set; }

        public int? EmployeeID { get; set; }

        public int? EmployeeProjectDataID { get; set; }

        public int? ProjectID { get; set; }

        public int UserID { get; set; }
    }
}
