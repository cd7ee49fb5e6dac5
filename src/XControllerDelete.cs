using System;
using System.Collections.Generic;
using System.Data.Entity;
using Gartetix.GartetixX.Data;

namespace Gartetix.GartetixX.DataIO
{
    public static class XControllerDelete
    {
        /// <summary>
        /// Marks the entity for deletion in the context: with softdelete it is flagged deleted by
        /// the current user and kept, otherwise its row is removed. Only the entity itself is
        /// affected; ignoreCascadeDeleteBehavior is true at every caller and no children are
        /// touched. The change is saved here only with aSaveChanges, else with the caller's next
        /// SaveChanges.
        /// </summary>
        public static void DeleteEntity<T>(CurrentUserEnvironment aEnvironment, T entity, Entities context, bool softdelete, bool ignoreCascadeDeleteBehavior, bool aSaveChanges = false) where T : class
        {
            if (softdelete && entity is EntityBase lEntity)
            {
                lEntity.IsDeleted = true;
                lEntity.DeletedByID = aEnvironment.CurrentUser.UserID;
                lEntity.DeletionDate = DateTime.Now;
                // Set explicitly, since the writing contexts run without automatic change detection.
                context.Entry(entity).State = EntityState.Modified;
            }
            else
            {
                context.Entry(entity).State = EntityState.Deleted;
            }

            if (aSaveChanges)
                context.SaveChanges();
        }

        /// <summary>
        /// DeleteEntity for each of the entities.
        /// </summary>
        public static void DeleteEntities<T>(CurrentUserEnvironment aEnvironment, IEnumerable<T> entities, Entities context, bool softdelete) where T : class
        {
            foreach (T lEntity in entities)
                DeleteEntity(aEnvironment, lEntity, context, softdelete, true);
        }
    }
}
