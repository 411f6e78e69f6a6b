// Stand-in for the Tekla Structures drawing API (Tekla.Structures.Drawing): not the real product.
// Drawings live in StandInHost's in-memory model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Tekla.Structures.Drawing
{
    public enum DrawingUpToDateStatus { DrawingIsUpToDate, PartsWereModified, PartsWereDeleted }

    public abstract class DrawingObject { }

    public class View : DrawingObject
    {
        public class ViewAttributes { public double Scale = 1; }
        public string Name { get; set; } = "";
        public ViewAttributes Attributes { get; set; } = new ViewAttributes();
    }

    public class DrawingObjectEnumerator : StandInEnumerator<DrawingObject>
    {
        internal DrawingObjectEnumerator(IEnumerable<DrawingObject> items) : base(items) { }
    }

    public class ContainerView : DrawingObject
    {
        internal readonly List<DrawingObject> Children = new List<DrawingObject>();
        public DrawingObjectEnumerator GetAllObjects(Type type) => new DrawingObjectEnumerator(Children.Where(type.IsInstanceOfType));
    }

    public abstract class Drawing
    {
        private readonly ContainerView _sheet = new ContainerView();
        public string Name { get; set; } = "";
        public string Title1 { get; set; } = "";
        public string Title2 { get; set; } = "";
        public string Title3 { get; set; } = "";
        public string Mark { get; set; } = "";
        public bool IsLocked { get; set; }
        public DrawingUpToDateStatus UpToDateStatus { get; internal set; } = DrawingUpToDateStatus.DrawingIsUpToDate;
        public ContainerView GetSheet() => _sheet;

        public virtual bool Insert()
        {
            if (!StandInHost.IsOpen) return false;
            lock (StandInHost.Objects)
            {
                if (StandInHost.Drawings.Contains(this)) return false;
                StandInHost.Drawings.Add(this);
            }
            return true;
        }
    }

    public class GADrawing : Drawing { }
    public class AssemblyDrawing : Drawing { }
    public class CastUnitDrawing : Drawing { }

    public class SinglePartDrawing : Drawing
    {
        public Identifier PartIdentifier { get; }
        public string DrawingRule { get; }

        public SinglePartDrawing(Identifier partId, string attributes)
        {
            PartIdentifier = partId;
            DrawingRule = attributes;
        }

        /// <summary>The part must be in the model; the drawing's mark is the part's id.</summary>
        public override bool Insert()
        {
            // A part that is not in the model throws here, while the Tekla API reports a failed
            // Insert through its false return value.
            if (new Model.Model().SelectModelObject(PartIdentifier) is not Model.Part)
                throw new InvalidOperationException($"Part {PartIdentifier.ID} is not in the model.");
            // Setting the mark from the part id belongs to this stub only; in Tekla the drawing
            // mark comes from numbering.
            Mark = $"[{PartIdentifier.ID}]";
            return base.Insert();
        }
    }

    public class DrawingEnumerator : StandInEnumerator<Drawing>
    {
        internal DrawingEnumerator(IEnumerable<Drawing> items) : base(items) { }
    }

    public class DrawingHandler
    {
        public DrawingEnumerator GetDrawings()
        {
            lock (StandInHost.Objects) return new DrawingEnumerator(StandInHost.Drawings.ToList());
        }
    }
}
