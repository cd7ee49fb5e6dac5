/*
 * Copies task items, their comments and their documents from a laptop-mode database into the main
 * database through two Entity Framework contexts, one read from and one written to. For each
 * entity kind, rows created on the laptop are inserted and rows only changed there are written
 * over their existing rows. Before writing, foreign keys are rewritten through static dictionaries
 * shared by the partial class, so laptop IDs point at the matching main-database rows. The methods
 * must run in the order they appear: comments read TaskItemMapping, which the task item import
 * fills, and documents read TaskCommentMapping, which the comment import fills.
 * BinaryDocumentMapping, UserMapping and the other lookup dictionaries must already hold their
 * entries before these methods run.
 */
using Gartetix.GartetixX.Data;
using System;
using System.Linq;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
	public static partial class XControllerOfflineModeImport
	{
		/// <summary>
		/// Imports laptop-mode task items, remaps their user, project, priority, status and type
		/// IDs, saves them, and records old-to-new task item IDs in TaskItemMapping for the later
		/// comment and document imports.
		/// </summary>
		private static void Import_LaptopMode_TaskItems(CurrentUserEnvironment aEnvironment,
                                                          Entities aReadingContext,
                                                          Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.Notification, "GartetixXExport.Import_LaptopMode_TaskItems", "Started");
				// AsNoTracking leaves these objects untracked by the reading context, so they can
				// be added to or attached in the writing context.
				var NewTaskItems = (from TaskItem in aReadingContext.TaskItems.AsNoTracking()
							 where TaskItem.CreatedInLaptopMode == true
			 				 select TaskItem).ToList();
				// Rows that were both created and changed on the laptop are excluded here, so they
				// are only inserted and never also updated.
				var ChangedTaskItems = (from TaskItem in aReadingContext.TaskItems.AsNoTracking()
							 where TaskItem.ChangedInLaptopMode == true
			 				 && TaskItem.CreatedInLaptopMode == false
			 				  select TaskItem).ToList();
                 
                // Laptop-side keys are captured before SaveChanges, because saving may overwrite
                // TaskItemID on these same objects with the keys the main database assigns.
                var sourceIDs = NewTaskItems.Select(x => x.TaskItemID).ToArray();

				foreach (TaskItem TaskItem in NewTaskItems)
				{
					// A user ID with no entry in UserMapping is kept as is; for example, with
					// {5→12}, a CreatedByID of 5 becomes 12 and a CreatedByID of 7 stays 7. The
					// Any() check only skips the lookup when the map is empty, which ContainsKey
					// would also reject.
					if (TaskItem.CreatedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskItem.CreatedByID.Value))
						{
							TaskItem.CreatedByID = UserMapping[TaskItem.CreatedByID.Value];
						}
					}
					if (TaskItem.LastModifiedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskItem.LastModifiedByID.Value))
						{
							TaskItem.LastModifiedByID = UserMapping[TaskItem.LastModifiedByID.Value];
						}
					}
					if (TaskItem.DeletedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskItem.DeletedByID.Value))
						{
							TaskItem.DeletedByID = UserMapping[TaskItem.DeletedByID.Value];
						}
					}
					// ProjectID and the three lookup IDs are non-nullable, so they are looked up
					// directly without a null check.
					if (ProjectMapping.Any() && ProjectMapping.ContainsKey(TaskItem.ProjectID))
					{
						TaskItem.ProjectID = ProjectMapping[TaskItem.ProjectID];
					}
					if (TaskItemPriorityMapping.Any() && TaskItemPriorityMapping.ContainsKey(TaskItem.TaskItemPriorityID))
					{
						TaskItem.TaskItemPriorityID = TaskItemPriorityMapping[TaskItem.TaskItemPriorityID];
					}
					if (TaskItemStatusMapping.Any() && TaskItemStatusMapping.ContainsKey(TaskItem.TaskItemStatusID))
					{
						TaskItem.TaskItemStatusID = TaskItemStatusMapping[TaskItem.TaskItemStatusID];
					}
					if (TaskItemTypeMapping.Any() && TaskItemTypeMapping.ContainsKey(TaskItem.TaskItemTypeID))
					{
						TaskItem.TaskItemTypeID = TaskItemTypeMapping[TaskItem.TaskItemTypeID];
					}
					// The entity is added together with its laptop key; the main database may
					// replace that key when the row is saved.
					aWritingContext.TaskItems.Add(TaskItem);
					aWritingContext.Entry(TaskItem).State = System.Data.Entity.EntityState.Added;
				}

				// Changed rows keep their own TaskItemID because they existed before laptop mode,
				// so only their foreign keys are remapped.
				foreach (TaskItem TaskItem in ChangedTaskItems)
				{
					if (TaskItem.CreatedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskItem.CreatedByID.Value))
						{
							TaskItem.CreatedByID = UserMapping[TaskItem.CreatedByID.Value];
						}
					}
					if (TaskItem.LastModifiedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskItem.LastModifiedByID.Value))
						{
							TaskItem.LastModifiedByID = UserMapping[TaskItem.LastModifiedByID.Value];
						}
					}
					if (TaskItem.DeletedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskItem.DeletedByID.Value))
						{
							TaskItem.DeletedByID = UserMapping[TaskItem.DeletedByID.Value];
						}
					}
					if (ProjectMapping.Any() && ProjectMapping.ContainsKey(TaskItem.ProjectID))
					{
						TaskItem.ProjectID = ProjectMapping[TaskItem.ProjectID];
					}
					if (TaskItemPriorityMapping.Any() && TaskItemPriorityMapping.ContainsKey(TaskItem.TaskItemPriorityID))
					{
						TaskItem.TaskItemPriorityID = TaskItemPriorityMapping[TaskItem.TaskItemPriorityID];
					}
					if (TaskItemStatusMapping.Any() && TaskItemStatusMapping.ContainsKey(TaskItem.TaskItemStatusID))
					{
						TaskItem.TaskItemStatusID = TaskItemStatusMapping[TaskItem.TaskItemStatusID];
					}
					if (TaskItemTypeMapping.Any() && TaskItemTypeMapping.ContainsKey(TaskItem.TaskItemTypeID))
					{
						TaskItem.TaskItemTypeID = TaskItemTypeMapping[TaskItem.TaskItemTypeID];
					}
					// Attaching the object and setting its state to Modified marks every property
					// as changed, so the whole row is overwritten with the laptop values, matched
					// by its key.
					aWritingContext.TaskItems.Attach(TaskItem);
					aWritingContext.Entry(TaskItem).State = System.Data.Entity.EntityState.Modified;
				}
				// A single SaveChanges writes the inserts and the updates together; if it throws,
				// the catch block runs and TaskItemMapping is left unchanged.
				aWritingContext.SaveChanges();
                // Both arrays come from the same list in the same order, so index i pairs each
                // laptop key with its saved key. For example, source [3, 8] and saved [41, 42]
                // give 3→41 and 8→42.
                var destinationIDs = NewTaskItems.Select(x => x.TaskItemID).ToArray();
                for(int i = 0; (i < sourceIDs.Length && i < destinationIDs.Length); i++)
                {
                    // Dictionary.Add throws if a source ID is already in the map, so a second
                    // import in the same run with the same laptop IDs fails here.
                    TaskItemMapping.Add(sourceIDs[i], destinationIDs[i]);
                }
			}
			catch (Exception)
			{
				// The error is logged and then rethrown with "throw;", which keeps the original
				// stack trace for the caller.
				aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_TaskItems", "Error while importing TaskItems.");
				throw;
			}
		}
				/// <summary>
				/// Imports laptop-mode task comments the same way, pointing each one at its task
				/// item through TaskItemMapping and recording comment IDs in TaskCommentMapping for
				/// the document import.
				/// </summary>
				private static void Import_LaptopMode_TaskItemComments(CurrentUserEnvironment aEnvironment,
                                                          Entities aReadingContext,
                                                          Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.Notification, "GartetixXExport.Import_LaptopMode_TaskItemComments", "Started");
				var NewTaskItemComments = (from TaskComment in aReadingContext.TaskComments.AsNoTracking()
							 where TaskComment.CreatedInLaptopMode == true
			 				 select TaskComment).ToList();
				var ChangedTaskItemComments = (from TaskComment in aReadingContext.TaskComments.AsNoTracking()
							 where TaskComment.ChangedInLaptopMode == true
			 				 && TaskComment.CreatedInLaptopMode == false
			 				  select TaskComment).ToList();
                 
                // Laptop comment keys are taken before saving so they can later be paired with the
                // saved keys.
                var sourceIDs = NewTaskItemComments.Select(x => x.TaskItemCommentID).ToArray();

				foreach (TaskItemComment TaskComment in NewTaskItemComments)
				{
					if (TaskComment.CreatedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskComment.CreatedByID.Value))
						{
							TaskComment.CreatedByID = UserMapping[TaskComment.CreatedByID.Value];
						}
					}
					if (TaskComment.LastModifiedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskComment.LastModifiedByID.Value))
						{
							TaskComment.LastModifiedByID = UserMapping[TaskComment.LastModifiedByID.Value];
						}
					}
					if (TaskComment.DeletedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskComment.DeletedByID.Value))
						{
							TaskComment.DeletedByID = UserMapping[TaskComment.DeletedByID.Value];
						}
					}
					// TaskItemID on a comment is non-nullable. A comment whose task item was not
					// imported in this run keeps its original TaskItemID.
					if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(TaskComment.TaskItemID))
					{
						TaskComment.TaskItemID = TaskItemMapping[TaskComment.TaskItemID];
					}
					// The comment is added with its laptop key, which saving may replace with a
					// database-assigned key.
					aWritingContext.TaskComments.Add(TaskComment);
					aWritingContext.Entry(TaskComment).State = System.Data.Entity.EntityState.Added;
				}

				// Comments changed but not created on the laptop update their existing rows, with
				// foreign keys remapped the same way as for new comments.
				foreach (TaskItemComment TaskComment in ChangedTaskItemComments)
				{
					if (TaskComment.CreatedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskComment.CreatedByID.Value))
						{
							TaskComment.CreatedByID = UserMapping[TaskComment.CreatedByID.Value];
						}
					}
					if (TaskComment.LastModifiedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskComment.LastModifiedByID.Value))
						{
							TaskComment.LastModifiedByID = UserMapping[TaskComment.LastModifiedByID.Value];
						}
					}
					if (TaskComment.DeletedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskComment.DeletedByID.Value))
						{
							TaskComment.DeletedByID = UserMapping[TaskComment.DeletedByID.Value];
						}
					}
					if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(TaskComment.TaskItemID))
					{
						TaskComment.TaskItemID = TaskItemMapping[TaskComment.TaskItemID];
					}
					aWritingContext.TaskComments.Attach(TaskComment);
					aWritingContext.Entry(TaskComment).State = System.Data.Entity.EntityState.Modified;
				}
				// TaskCommentMapping is filled only after this save succeeds, so a failed save
				// leaves it unchanged.
				aWritingContext.SaveChanges();
                var destinationIDs = NewTaskItemComments.Select(x => x.TaskItemCommentID).ToArray();
                for(int i = 0; (i < sourceIDs.Length && i < destinationIDs.Length); i++)
                {
                    // As with task items, a comment ID already present in TaskCommentMapping makes
                    // Add throw.
                    TaskCommentMapping.Add(sourceIDs[i], destinationIDs[i]);
                }
			}
			catch (Exception)
			{
				aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_TaskItemComments", "Error while importing TaskItemComments.");
				throw;
			}
		}
				/// <summary>
				/// Imports laptop-mode task documents, remapping users, task item, binary document
				/// and comment links. No document ID map is recorded, since nothing here reads one.
				/// </summary>
				private static void Import_LaptopMode_TaskItemDocuments(CurrentUserEnvironment aEnvironment,
                                                          Entities aReadingContext,
                                                          Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.Notification, "GartetixXExport.Import_LaptopMode_TaskItemDocuments", "Started");
				// New and changed document rows are selected with the same created/changed split
				// as task items and comments.
				var NewTaskItemDocuments = (from TaskDocument in aReadingContext.TaskDocuments.AsNoTracking()
							 where TaskDocument.CreatedInLaptopMode == true
			 				 select TaskDocument).ToList();
				var ChangedTaskItemDocuments = (from TaskDocument in aReadingContext.TaskDocuments.AsNoTracking()
							 where TaskDocument.ChangedInLaptopMode == true
			 				 && TaskDocument.CreatedInLaptopMode == false
			 				  select TaskDocument).ToList();

				foreach (TaskItemDocument TaskDocument in NewTaskItemDocuments)
				{
					if (TaskDocument.CreatedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskDocument.CreatedByID.Value))
						{
							TaskDocument.CreatedByID = UserMapping[TaskDocument.CreatedByID.Value];
						}
					}
					if (TaskDocument.LastModifiedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskDocument.LastModifiedByID.Value))
						{
							TaskDocument.LastModifiedByID = UserMapping[TaskDocument.LastModifiedByID.Value];
						}
					}
					if (TaskDocument.DeletedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskDocument.DeletedByID.Value))
						{
							TaskDocument.DeletedByID = UserMapping[TaskDocument.DeletedByID.Value];
						}
					}
					// TaskItemMapping must already be filled by the task item import, otherwise
					// laptop task item IDs pass through unchanged.
					if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(TaskDocument.TaskItemID))
					{
						TaskDocument.TaskItemID = TaskItemMapping[TaskDocument.TaskItemID];
					}
					// BinaryDocumentID is nullable; a null value or an ID missing from
					// BinaryDocumentMapping is left as it is.
					if (TaskDocument.BinaryDocumentID != null && BinaryDocumentMapping.Any())
					{
						if (BinaryDocumentMapping.ContainsKey(TaskDocument.BinaryDocumentID.Value))
						{
							TaskDocument.BinaryDocumentID = BinaryDocumentMapping[TaskDocument.BinaryDocumentID.Value];
						}
					}
					// TaskItemCommentID is nullable and is remapped through the map filled by the
					// comment import.
					if (TaskDocument.TaskItemCommentID != null && TaskCommentMapping.Any())
					{
						if (TaskCommentMapping.ContainsKey(TaskDocument.TaskItemCommentID.Value))
						{
							TaskDocument.TaskItemCommentID = TaskCommentMapping[TaskDocument.TaskItemCommentID.Value];
						}
					}
					aWritingContext.TaskDocuments.Add(TaskDocument);
					aWritingContext.Entry(TaskDocument).State = System.Data.Entity.EntityState.Added;
				}

				foreach (TaskItemDocument TaskDocument in ChangedTaskItemDocuments)
				{
					if (TaskDocument.CreatedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskDocument.CreatedByID.Value))
						{
							TaskDocument.CreatedByID = UserMapping[TaskDocument.CreatedByID.Value];
						}
					}
					if (TaskDocument.LastModifiedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskDocument.LastModifiedByID.Value))
						{
							TaskDocument.LastModifiedByID = UserMapping[TaskDocument.LastModifiedByID.Value];
						}
					}
					if (TaskDocument.DeletedByID != null && UserMapping.Any())
					{
						if (UserMapping.ContainsKey(TaskDocument.DeletedByID.Value))
						{
							TaskDocument.DeletedByID = UserMapping[TaskDocument.DeletedByID.Value];
						}
					}
					if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(TaskDocument.TaskItemID))
					{
						TaskDocument.TaskItemID = TaskItemMapping[TaskDocument.TaskItemID];
					}
					if (TaskDocument.BinaryDocumentID != null && BinaryDocumentMapping.Any())
					{
						if (BinaryDocumentMapping.ContainsKey(TaskDocument.BinaryDocumentID.Value))
						{
							TaskDocument.BinaryDocumentID = BinaryDocumentMapping[TaskDocument.BinaryDocumentID.Value];
						}
					}
					if (TaskDocument.TaskItemCommentID != null && TaskCommentMapping.Any())
					{
						if (TaskCommentMapping.ContainsKey(TaskDocument.TaskItemCommentID.Value))
						{
							TaskDocument.TaskItemCommentID = TaskCommentMapping[TaskDocument.TaskItemCommentID.Value];
						}
					}
					// Changed documents overwrite their existing rows completely, matched by their
					// own unremapped key.
					aWritingContext.TaskDocuments.Attach(TaskDocument);
					aWritingContext.Entry(TaskDocument).State = System.Data.Entity.EntityState.Modified;
				}
				// A single save covers both inserted and updated documents; no IDs are collected
				// after it.
				aWritingContext.SaveChanges();

			}
			catch (Exception)
			{
				// The document import logs and rethrows on failure, as the other two imports do.
				aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_TaskItemDocuments", "Error while importing TaskItemDocuments.");
				throw;
			}
		}
	}
}
