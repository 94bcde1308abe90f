/*
 * Tracks the last known content of a document and its difference to the next version.
 * UpdateIfDifferent compares the stored native content with new content. If they differ, it pairs
 * each removed annotation with an added one that is equal apart from its UID, records the pair in
 * the shared annotation ID map, and drops both from the difference. It then replaces the stored
 * content and exposes the difference. The extracted shape and annotation lists travel inside the
 * content bundle, so they are swapped together with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using TC = TallComponents.PDF;
using TCAnn = TallComponents.PDF.Annotations;
using TCCol = TallComponents.PDF.Colors;
using static CaldaTra.ChangeCollections;
using static ChangeDetection.ChangeDetection;
using System.Diagnostics;


namespace CaldaTra
{
    public class ContentWithBinary
    {
        public DocumentContent Content { get; set; } = new DocumentContent();
        public byte[] BinaryState { get; set; }
    }

    /// <summary>
    /// Bundle that ContentHandler replaces as a whole; the extracted lists stay null until they are
    /// set.
    /// </summary>
    public class ContentWithExtractedData
    {
        public DocumentContent Content { get; set; } = new DocumentContent();
        public IList<IList<ExtractedShapeData>> ExtractedShapes { get; set; } = null;
        public IList<IDictionary<int,ExtractedAnnotationData>> ExtractedAnnotations { get; set; } = null;
    }

    public class ContentHandler
    {
        ContentWithExtractedData contentWithExtractedData = new ContentWithExtractedData();
        public DocumentDifference Difference { get; private set; } = new DocumentDifference();
        /// <summary>
        /// Map supplied by the caller that links new annotation IDs to the IDs they replace; this
        /// handler only adds mappings to it.
        /// </summary>
        private AnnotationIDMap annotationIDMap;

        public ContentHandler(AnnotationIDMap annotationIDMap)
        {
            this.annotationIDMap = annotationIDMap;
        }
        
        public IList<IList<ExtractedShapeData>> ExtractedShapes
        {
            get { return contentWithExtractedData.ExtractedShapes; }
            set { contentWithExtractedData.ExtractedShapes = value; }
        }

        public IList<IDictionary<int,ExtractedAnnotationData>> ExtractedAnnotations
        {
            get { return contentWithExtractedData.ExtractedAnnotations; }
            set { contentWithExtractedData.ExtractedAnnotations = value; }
        }

        public DocumentContent NativeContent
        {
            get { return contentWithExtractedData.Content;}
            set { contentWithExtractedData.Content = value; }
        }

        /// <summary>
        /// On each page every added annotation is compared with every removed one, so the work
        /// grows with added times removed.
        /// </summary>
        private void UpdateAnnotationIDMap(DocumentDifference diff)
        {
            HashSet<String> alreadyMappedIDs = new HashSet<String>();
            foreach (var page in diff.Pages) 
            {
                foreach (var added in page.Annotations.Added)
                {
                    foreach (var removed in page.Annotations.Removed)
                    {
                        // The removed annotation takes the added UID only for the comparison, so
                        // equality tests everything but the ID; the UID is restored when they
                        // differ.
                        var originalUid = removed.UID;
                        removed.UID = added.UID;
                        if (added == removed)
                        {
                            int addedID, removedID;
                            // MapID receives the new id, then the original one, so the new object
                            // keeps the original id.
                            if (!Int32.TryParse(originalUid, out removedID)
                                || !Int32.TryParse(added.UID, out addedID))
                            {
                                Log.Error("Cannot parse annotation ID.");
                                continue;
                            }
                            // Remembers the matched UID so that both entries, which now share it,
                            // are filtered out of this page below.
                            alreadyMappedIDs.Add(added.UID);
                            annotationIDMap.MapID(addedID, removedID);
                        }
                        else
                        {
                            removed.UID = originalUid;
                        }
                    }
                }
                // remove already mapped ids
                Func<IList<BaseAnnotation>, ICollection<String>, IList<BaseAnnotation>> removeAlreadyMapped =
                    (IList<BaseAnnotation> annotations, ICollection<String> toRemove) =>
                {
                    IList<BaseAnnotation> filteredAnnots = new List<BaseAnnotation>(annotations.Count);
                    foreach (var annot in annotations)
                    {
                        if (!toRemove.Contains(annot.UID))
                        {
                            filteredAnnots.Add(annot);
                        }
                    }
                    return filteredAnnots;
                };
                page.Annotations.Added = removeAlreadyMapped(page.Annotations.Added, alreadyMappedIDs);
                page.Annotations.Removed = removeAlreadyMapped(page.Annotations.Removed, alreadyMappedIDs);
                // The set is cleared per page, so matches on one page never filter annotations on
                // another.
                alreadyMappedIDs.Clear();
            }
        }

        /// <summary>
        /// Returns true and adopts newContent only when the difference is non-empty; otherwise the
        /// stored content and Difference stay unchanged. IsEmpty is checked again after the mapping
        /// has filtered the annotation lists. For example, an annotation that only got a new ID
        /// shows up as one added and one removed entry, which become a mapped pair and are removed
        /// from both lists.
        /// </summary>
        public bool UpdateIfDifferent(ContentWithExtractedData newContent)
        {
            var timer = new Stopwatch();
            timer.Start();
            DocumentDifference diff = CalculateDifference(NativeContent, newContent.Content);
            if (!diff.IsEmpty())
            {
                UpdateAnnotationIDMap(diff);
            }
            timer.Stop();
            if (diff.IsEmpty())
            {
                return false;
            }
            // The timing is logged only when the content actually changed.
            Log.Information($"Difference calculation took {timer.ElapsedMilliseconds} ms");
            contentWithExtractedData = newContent;
            Difference = diff;
            return true;
        }
    }
}
