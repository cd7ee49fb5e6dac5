/*
 * Copies records made or changed offline (laptop mode) from a reading context into a writing
 * context, for binary images, chapters and companies. New records are added and saved, and each
 * offline key is paired with the key the saved object then carries; changed records are attached
 * and marked modified. Foreign keys are rewritten through the static dictionaries UserMapping,
 * BinaryImageMapping, ChapterMapping, CompanyMapping and ReportCollectionMapping that the partial
 * class shares, and a key with no entry keeps its offline value. Binary images must be imported
 * before companies, because companies read BinaryImageMapping, which only the binary image import
 * fills. Chapters read ReportCollectionMapping, which none of these methods fills, so it has to be
 * filled before chapters are imported.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using Company = Gartetix.GartetixX.Data.Company;

namespace Gartetix.GartetixX.DataIO;

public static partial class XControllerOfflineModeImport
{
  #region Methods

  /// <summary>
  ///   Import Export Format = LaptopMode data
  /// </summary>
  private static void Import_LaptopMode_BinaryImages(CurrentUserEnvironment aEnvironment, Entities aReadingContext,
                                                     Entities aWritingContext)
  {
    // New images are added and changed ones are updated in a single SaveChanges; the new images'
    // key pairs are recorded in BinaryImageMapping only after that save.
    try
    {
      aEnvironment.Log(ex: null, name: "GartetixXExport.Import_LaptopMode_BinaryImages", message: "Started");

      // AsNoTracking leaves these objects untracked by the reading context, so the writing context
      // can take them over with Add or Attach.
      List<BinaryImage> lNewBinaryImages =
        aReadingContext.BinaryImages.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
      // An image that was created offline and then also changed offline goes only into the new
      // list, because this query excludes CreatedInLaptopMode.
      List<BinaryImage> lChangedBinaryImages =
        aReadingContext.BinaryImages.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode)
                       .ToList();

      // Taken before SaveChanges, so these are the offline keys; after the save the same objects
      // may hold keys assigned by the writing database.
      int[] lOldIDArray = lNewBinaryImages.Select(x => x.BinaryImageID).ToArray();
      foreach (BinaryImage lBinaryImage in lNewBinaryImages)
      {
        // When UserMapping is empty or has no entry for the user, the offline user ID is kept as
        // it is.
        if (lBinaryImage.CreatedByID != null && UserMapping.Any())
        {
          if (UserMapping.ContainsKey(lBinaryImage.CreatedByID.Value))
          {
            lBinaryImage.CreatedByID = UserMapping[lBinaryImage.CreatedByID.Value];
          }
        }

        if (lBinaryImage.LastModifiedByID != null && UserMapping.Any())
        {
          if (UserMapping.ContainsKey(lBinaryImage.LastModifiedByID.Value))
          {
            lBinaryImage.LastModifiedByID = UserMapping[lBinaryImage.LastModifiedByID.Value];
          }
        }

        if (lBinaryImage.DeletedByID != null && UserMapping.Any())
        {
          if (UserMapping.ContainsKey(lBinaryImage.DeletedByID.Value))
          {
            lBinaryImage.DeletedByID = UserMapping[lBinaryImage.DeletedByID.Value];
          }
        }

        // Setting the state explicitly makes the image an insert, whatever state Add gave it.
        aWritingContext.BinaryImages.Add(lBinaryImage);
        aWritingContext.Entry(lBinaryImage).State = EntityState.Added;
      }

      // The user IDs of changed images are remapped in the same way before the images are
      // attached.
      foreach (BinaryImage lBinaryImage in lChangedBinaryImages)
      {
        if (lBinaryImage.CreatedByID != null && UserMapping.Any())
        {
          if (UserMapping.ContainsKey(lBinaryImage.CreatedByID.Value))
          {
            lBinaryImage.CreatedByID = UserMapping[lBinaryImage.CreatedByID.Value];
          }
        }

        if (lBinaryImage.LastModifiedByID != null && UserMapping.Any())
        {
          if (UserMapping.ContainsKey(lBinaryImage.LastModifiedByID.Value))
          {
            lBinaryImage.LastModifiedByID = UserMapping[lBinaryImage.LastModifiedByID.Value];
          }
        }

        if (lBinaryImage.DeletedByID != null && UserMapping.Any())
        {
          if (UserMapping.ContainsKey(lBinaryImage.DeletedByID.Value))
          {
            lBinaryImage.DeletedByID = UserMapping[lBinaryImage.DeletedByID.Value];
          }
        }

        // Attach and then Modified causes every column of the image to be written, not just the
        // ones that differ.
        aWritingContext.BinaryImages.Attach(lBinaryImage);
        aWritingContext.Entry(lBinaryImage).State = EntityState.Modified;
      }

      // The inserts and the updates are committed together; a failure here goes to the catch
      // block, and no key pairs are recorded.
      aWritingContext.SaveChanges();

      // Read from the same list in the same order as lOldIDArray, so the pairs line up by
      // position: with offline keys 7 and 8 saved as 301 and 302, the pairs are 7→301 and 8→302.
      int[] lNewIDArray = lNewBinaryImages.Select(x => x.BinaryImageID).ToArray();
      for (int lCounter = 0;
           lCounter < lOldIDArray.Length && lCounter < lNewIDArray.Length;                     lCounter++)
      {
        // Dictionary.Add throws if the offline key is already mapped, and that exception is logged
        // and rethrown below.
        BinaryImageMapping.Add(lOldIDArray[lCounter], lNewIDArray[lCounter]);
      }
    }
    catch (Exception)
    {
      // The log entry carries no exception object; `throw;` rethrows the original exception with
      // its stack trace.
      aEnvironment.Log(ErrorLogLevel.Error, name: "XControllerLaptopImport.Import_LaptopMode_BinaryImages",
                       message: "Error handling BinaryImages");
      throw;
    }
  }

  /// <summary>
  /// New chapters are saved in passes, parents before children, so that each child's parent key can
  /// be remapped to a saved key; the changed chapters follow in one save.
  /// </summary>
  private static void Import_LaptopMode_Chapters(CurrentUserEnvironment aEnvironment, Entities aReadingContext,
                                                 Entities aWritingContext)
  {
    try
    {
      aEnvironment.Log(ex: null, name: "GartetixXExport.Import_LaptopMode_Chapters", message: "Started");

      // This query has no AsNoTracking, unlike the other reading queries in these methods.
      List<Chapter> lNewChapters = aReadingContext.Chapters.Where(x => x.CreatedInLaptopMode).ToList();

      // Clearing ChildChapters stops Add from pulling the children into the writing context along
      // with the parent before those children are ready.
      foreach (Chapter chapter in lNewChapters.Where(s => s.ChildChapters.Any()).ToList())
        chapter.ChildChapters = null;

      // Changed chapters that were also created offline are handled only as new chapters.
      List<Chapter> lChangedChapters =
        aReadingContext.Chapters.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

      foreach (Chapter chapter in lChangedChapters.Where(s => s.ChildChapters.Any()).ToList())
        chapter.ChildChapters = null;

      // Add new chapters, parents before children

      List<int> lAlreadyAddedChapterIDs = new List<int>();

      // Each pass removes the chapters it saves, so the loop continues until every new chapter has
      // been chosen in some pass.
      while (lNewChapters.Any())
      {
        // A chapter is ready if it has no parent, if its parent was saved in an earlier pass (the
        // offline keys are compared), or if the parent's key already exists in the writing
        // database.
        List<Chapter> lChapters = lNewChapters.Where(c =>
                                                    {
                                                      if (c.ParentChapterID.HasValue)
                                                      {
                                                        if (c.ParentChapterID.HasValue &&
                                                            lAlreadyAddedChapterIDs.Contains(
                                                              c.ParentChapterID.Value))
                                                        {
                                                          return true;
                                                        }

                                                        // This queries the writing database with the offline
                                                        // parent key, before that key is remapped.
                                                        return c.ParentChapterID.HasValue && aWritingContext.Chapters
                                                         .Any(ec => ec.ChapterID ==
                                                                    c.ParentChapterID.Value);
                                                      }

                                                      return true;
                                                    }
                                                   ).ToList();
        // Offline keys of this pass, captured before the save, for the pairing below.
        int[] lOldIDArray = lChapters.Select(x => x.ChapterID).ToArray();
        foreach (Chapter c in lChapters)
        {
          // A ReportCollectionID with no entry in ReportCollectionMapping keeps its offline value.
          if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(c.ReportCollectionID))
          {
            c.ReportCollectionID = ReportCollectionMapping[c.ReportCollectionID];
          }

          // Example: chapter 5 has no parent and chapter 6 has parent 5. Pass 1 saves 5 as, say,
          // 120 and maps 5→120; in pass 2, chapter 6 is ready and its ParentChapterID 5 becomes
          // 120.
          if (c.ParentChapterID != null && ChapterMapping.Any())
          {
            if (ChapterMapping.ContainsKey(c.ParentChapterID.Value))
            {
              c.ParentChapterID = ChapterMapping[c.ParentChapterID.Value];
            }
          }

          if (c.CreatedByID != null && UserMapping.Any())
          {
            if (UserMapping.ContainsKey(c.CreatedByID.Value))
            {
              c.CreatedByID = UserMapping[c.CreatedByID.Value];
            }
          }

          if (c.LastModifiedByID != null && UserMapping.Any())
          {
            if (UserMapping.ContainsKey(c.LastModifiedByID.Value))
            {
              c.LastModifiedByID = UserMapping[c.LastModifiedByID.Value];
            }
          }

          if (c.DeletedByID != null && UserMapping.Any())
          {
            if (UserMapping.ContainsKey(c.DeletedByID.Value))
            {
              c.DeletedByID = UserMapping[c.DeletedByID.Value];
            }
          }

          // Because ChildChapters was cleared above, the children are not inserted along with this
          // chapter.
          aWritingContext.Chapters.Add(c);
          aWritingContext.Entry(c).State = EntityState.Added;
          // Removing from lNewChapters is safe here, because the loop iterates over the separate
          // list lChapters.
          lNewChapters.Remove(c);
        }

        // Saving each pass makes the keys of the newly saved parents available for the next pass's
        // remapping.
        aWritingContext.SaveChanges();
        // The offline keys go into this list, since the readiness test compares offline parent
        // keys.
        lAlreadyAddedChapterIDs.AddRange(lOldIDArray);

        // Same order as lOldIDArray, which gives the positional pairing of offline and saved keys.
        int[] lNewIDArray = lChapters.Select(x => x.ChapterID).ToArray();
        for (int lCounter = 0;
             lCounter < lOldIDArray.Length && lCounter < lNewIDArray.Length;
             lCounter++)
        {
          // ChapterMapping.Add throws if the offline key is already present.
          ChapterMapping.Add(lOldIDArray[lCounter], lNewIDArray[lCounter]);
        }
      }

      // Update already updated chapters

      foreach (Chapter chapter in lChangedChapters)
      {
        // This runs after all new chapters are saved, so a changed chapter whose parent was
        // created offline now finds that parent in ChapterMapping.
        if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(chapter.ReportCollectionID))
        {
          chapter.ReportCollectionID = ReportCollectionMapping[chapter.ReportCollectionID];
        }

        if (chapter.ParentChapterID != null && ChapterMapping.Any())
        {
          if (ChapterMapping.ContainsKey(chapter.ParentChapterID.Value))
          {
            chapter.ParentChapterID = ChapterMapping[chapter.ParentChapterID.Value];
          }
        }

        if (chapter.CreatedByID != null && UserMapping.Any())
        {
          if (UserMapping.ContainsKey(chapter.CreatedByID.Value))
          {
            chapter.CreatedByID = UserMapping[chapter.CreatedByID.Value];
          }
        }

        if (chapter.LastModifiedByID != null && UserMapping.Any())
        {
          if (UserMapping.ContainsKey(chapter.LastModifiedByID.Value))
          {
            chapter.LastModifiedByID = UserMapping[chapter.LastModifiedByID.Value];
          }
        }

        if (chapter.DeletedByID != null && UserMapping.Any())
        {
          if (UserMapping.ContainsKey(chapter.DeletedByID.Value))
          {
            chapter.DeletedByID = UserMapping[chapter.DeletedByID.Value];
          }
        }

        // Attach and then Modified writes every column of the chapter.
        aWritingContext.Chapters.Attach(chapter);
        aWritingContext.Entry(chapter).State = EntityState.Modified;
      }

      // All updates to changed chapters are committed in this one save.
      aWritingContext.SaveChanges();
    }
    catch (Exception)
    {
      // Logs the failure without the exception object and rethrows the exception unchanged.
      aEnvironment.Log(ErrorLogLevel.Error, name: "XControllerLaptopImport.Import_LaptopMode_Chapters",
                       message: "Error handling Chapters.");
      throw;
    }
  }

  /// <summary>
  ///   Import Export Format = LaptopMode data
  /// </summary>
  private static void Import_LaptopMode_Companies(CurrentUserEnvironment aEnvironment, Entities aReadingContext,
                                                  Entities aWritingContext)
  {
    try
    {
      aEnvironment.Log(ex: null, name: "GartetixXExport.Import_LaptopMode_Companies", message: "Started");

      // Companies created offline and then also changed offline are only in lNewCompanies.
      List<Company> lNewCompanies =
        aReadingContext.Companies.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
      List<Company> lChangedCompanies =
        aReadingContext.Companies.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode)
                       .ToList();

      // Add new companies, mother companies before their subsidiaries

      List<int> lAlreadyAddedCompanyIDs = new List<int>();

      // Each pass saves the ready companies and records their key pairs, so that their
      // subsidiaries can be remapped in a later pass.
      while (lNewCompanies.Any())
      {
        // A company is ready when it has no mother company, when its mother company was saved in
        // an earlier pass, or when its mother company was not created offline: such a mother is
        // kept as it is, whether or not the writing database still holds it. Offline IDs are
        // compared.
        List<Company> lCompanies = lNewCompanies.Where(c =>
                                                       {
                                                         if (c.MotherCompanyID.HasValue)
                                                         {
                                                           if (c.MotherCompanyID.HasValue &&
                                                               lAlreadyAddedCompanyIDs.Contains(
                                                                 c.MotherCompanyID.Value))
                                                           {
                                                             return true;
                                                           }

                                                           return c.MotherCompanyID.HasValue && !aReadingContext
                                                            .Companies
                                                            .Any(rc => rc.CompanyID == c.MotherCompanyID.Value &&
                                                                       rc.CreatedInLaptopMode);
                                                         }

                                                         return true;
                                                       }
                                                      ).ToList();
        // Offline keys, captured before the save changes the keys.
        int[] lOldIDArray = lCompanies.Select(x => x.CompanyID).ToArray();
        foreach (Company c in lCompanies)
        {
          // A mother company saved in an earlier pass is found here; a mother company that was not
          // created offline has no entry, so its ID is kept.
          if (c.MotherCompanyID != null && CompanyMapping.Any())
          {
            if (CompanyMapping.ContainsKey(c.MotherCompanyID.Value))
            {
              c.MotherCompanyID = CompanyMapping[c.MotherCompanyID.Value];
            }
          }

          // This depends on BinaryImageMapping from the binary image import; without an entry, the
          // offline image ID is kept.
          if (c.CompanyImageID != null && BinaryImageMapping.Any())
          {
            if (BinaryImageMapping.ContainsKey(c.CompanyImageID.Value))
            {
              c.CompanyImageID = BinaryImageMapping[c.CompanyImageID.Value];
            }
          }

          if (c.CreatedByID != null && UserMapping.Any())
          {
            if (UserMapping.ContainsKey(c.CreatedByID.Value))
            {
              c.CreatedByID = UserMapping[c.CreatedByID.Value];
            }
          }

          if (c.LastModifiedByID != null && UserMapping.Any())
          {
            if (UserMapping.ContainsKey(c.LastModifiedByID.Value))
            {
              c.LastModifiedByID = UserMapping[c.LastModifiedByID.Value];
            }
          }

          if (c.DeletedByID != null && UserMapping.Any())
          {
            if (UserMapping.ContainsKey(c.DeletedByID.Value))
            {
              c.DeletedByID = UserMapping[c.DeletedByID.Value];
            }
          }

          aWritingContext.Companies.Add(c);
          aWritingContext.Entry(c).State = EntityState.Added;
          // Removal is from lNewCompanies while the loop runs over lCompanies, so iteration is not
          // disturbed.
          lNewCompanies.Remove(c);
        }

        // Committing each pass before the next gives the next pass saved keys to map to.
        aWritingContext.SaveChanges();
        lAlreadyAddedCompanyIDs.AddRange(lOldIDArray);

        int[] lNewIDArray = lCompanies.Select(x => x.CompanyID).ToArray();
        for (int lCounter = 0;
             lCounter < lOldIDArray.Length && lCounter < lNewIDArray.Length;
             lCounter++)
        {
          // Pairs by position with lOldIDArray; CompanyMapping.Add throws on an offline key that
          // is already mapped.
          CompanyMapping.Add(lOldIDArray[lCounter], lNewIDArray[lCounter]);
        }
      }

      // Update already updated companies

      foreach (Company lCompany in lChangedCompanies)
      {
        // These remappings run after all new companies are saved, so references to offline-created
        // mothers resolve through CompanyMapping.
        if (lCompany.MotherCompanyID != null && CompanyMapping.Any())
        {
          if (CompanyMapping.ContainsKey(lCompany.MotherCompanyID.Value))
          {
            lCompany.MotherCompanyID = CompanyMapping[lCompany.MotherCompanyID.Value];
          }
        }

        // Changed companies that point at an offline-created image are given the image's saved
        // key, if BinaryImageMapping has it.
        if (lCompany.CompanyImageID != null && BinaryImageMapping.Any())
        {
          if (BinaryImageMapping.ContainsKey(lCompany.CompanyImageID.Value))
          {
            lCompany.CompanyImageID = BinaryImageMapping[lCompany.CompanyImageID.Value];
          }
        }

        if (lCompany.CreatedByID != null && UserMapping.Any())
        {
          if (UserMapping.ContainsKey(lCompany.CreatedByID.Value))
          {
            lCompany.CreatedByID = UserMapping[lCompany.CreatedByID.Value];
          }
        }

        if (lCompany.LastModifiedByID != null && UserMapping.Any())
        {
          if (UserMapping.ContainsKey(lCompany.LastModifiedByID.Value))
          {
            lCompany.LastModifiedByID = UserMapping[lCompany.LastModifiedByID.Value];
          }
        }

        if (lCompany.DeletedByID != null && UserMapping.Any())
        {
          if (UserMapping.ContainsKey(lCompany.DeletedByID.Value))
          {
            lCompany.DeletedByID = UserMapping[lCompany.DeletedByID.Value];
          }
        }

        // Attach and then Modified writes every column of the company.
        aWritingContext.Companies.Attach(lCompany);
        aWritingContext.Entry(lCompany).State = EntityState.Modified;
      }

      // All updates to changed companies are committed together.
      aWritingContext.SaveChanges();
    }
    catch (Exception)
    {
      // Logs the failure without the exception and rethrows it, keeping the original stack trace.
      aEnvironment.Log(ErrorLogLevel.Error, name: "XControllerLaptopImport.Import_LaptopMode_Companies",
                       message: "Error handling Companies.");
      throw;
    }
  }

  #endregion
}
