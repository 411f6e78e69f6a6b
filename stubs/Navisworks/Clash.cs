// Stand-in for the Navisworks .NET API (Autodesk.Navisworks.Api.Clash): not the real product.
// Clash tests between two item sets; running a test compares the items' bounding boxes (no geometry
// engine): every pair whose boxes overlap by more than the tolerance on each axis becomes a result.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Autodesk.Navisworks.Api.Clash
{
    public static class DocumentExtensions
    {
        public static DocumentClash GetClash(this Document document) => document.Clash;
    }

    public class DocumentClash
    {
        public ClashTestsData TestsData { get; } = new ClashTestsData();
    }

    public class ClashTestsData
    {
        public SavedItemCollection Tests { get; } = new SavedItemCollection();

        /// <summary>Stores a copy of the test (same Guid), with no results until it is run.</summary>
        public void TestsAddCopy(ClashTest test) => Tests.List.Add(test.Copy());

        /// <summary>
        /// Replaces the test's results: each pair of a geometric item under side A and one under side B
        /// whose (transformed) boxes overlap by more than the tolerance. Distance is minus the smallest
        /// overlap, the centre that of the overlap box. Each run gives new result Guids.
        /// </summary>
        public void TestsRunTest(ClashTest test)
        {
            var a = Geometric(test.SelectionA.Selection.Items);
            var b = Geometric(test.SelectionB.Selection.Items);
            var seen = new HashSet<(Guid, Guid)>();
            test.Children.List.Clear();
            foreach (var i1 in a)
            foreach (var i2 in b)
            {
                if (i1 == i2 || seen.Contains((i2.InstanceGuid, i1.InstanceGuid)) || !seen.Add((i1.InstanceGuid, i2.InstanceGuid))) continue;
                BoundingBox3D p = i1.BoundingBox(), q = i2.BoundingBox();
                var min = new Point3D(Math.Max(p.Min.X, q.Min.X), Math.Max(p.Min.Y, q.Min.Y), Math.Max(p.Min.Z, q.Min.Z));
                var max = new Point3D(Math.Min(p.Max.X, q.Max.X), Math.Min(p.Max.Y, q.Max.Y), Math.Min(p.Max.Z, q.Max.Z));
                double depth = Math.Min(max.X - min.X, Math.Min(max.Y - min.Y, max.Z - min.Z));
                if (depth <= test.Tolerance) continue;
                test.Children.List.Add(new ClashResult
                {
                    DisplayName = "Clash" + (test.Children.Count + 1),
                    Distance = -depth,
                    Center = new BoundingBox3D(min, max).Center,
                    CompositeItem1 = i1,
                    CompositeItem2 = i2,
                });
            }
            test.Status = ClashTestStatus.Ok;
        }

        public void TestsEditResultStatus(ClashResult result, ClashResultStatus status) => result.Status = status;

        /// <summary>Replaces the result's comments with the given ones.</summary>
        public void TestsEditResultComments(ClashResult result, CommentCollection comments)
        {
            var list = comments.ToList();
            result.Comments.Clear();
            foreach (var c in list) result.Comments.Add(c);
        }

        private static List<ModelItem> Geometric(IEnumerable<ModelItem> items)
            => items.SelectMany(i => i.DescendantsAndSelf).Where(i => i.HasGeometry).Distinct().ToList();
    }

    public enum ClashTestStatus { New, Ok }

    public class ClashSelection
    {
        public Selection Selection { get; internal set; } = new Selection();
    }

    /// <summary>A clash test; its children are its results.</summary>
    public class ClashTest : GroupItem
    {
        public double Tolerance { get; set; }
        public ClashTestStatus Status { get; internal set; }
        public ClashSelection SelectionA { get; private set; } = new ClashSelection();
        public ClashSelection SelectionB { get; private set; } = new ClashSelection();

        internal override SavedItem Copy()
        {
            var copy = (ClashTest)base.Copy();
            copy.SelectionA = new ClashSelection(); copy.SelectionA.Selection.CopyFrom(SelectionA.Selection.Items);
            copy.SelectionB = new ClashSelection(); copy.SelectionB.Selection.CopyFrom(SelectionB.Selection.Items);
            return copy;
        }
    }

    /// <summary>A group of results within a test.</summary>
    public class ClashResultGroup : GroupItem { }

    public enum ClashResultStatus { New, Active, Reviewed, Approved, Resolved }

    public class ClashResult : SavedItem
    {
        public ClashResultStatus Status { get; set; }
        public double Distance { get; internal set; }
        public Point3D Center { get; internal set; } = new Point3D(0, 0, 0);
        public ModelItem? CompositeItem1 { get; internal set; }
        public ModelItem? CompositeItem2 { get; internal set; }
        public CommentCollection Comments { get; } = new CommentCollection();
    }

    public enum CommentStatus { New, Active, Approved, Resolved }

    public class Comment
    {
        public Comment(string body, CommentStatus status, string author) { Body = body; Status = status; Author = author; }
        internal string Body { get; }
        internal CommentStatus Status { get; }
        internal string Author { get; }
    }

    public class CommentCollection : Collection<Comment>
    {
        public CommentCollection CreateCopy()
        {
            var copy = new CommentCollection();
            foreach (var c in this) copy.Add(c);
            return copy;
        }
    }
}
