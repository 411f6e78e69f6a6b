/*
 * Builds a paper-space layout that stacks a title block, a profile viewport and a plan viewport on
 * one sheet, from a named sheet size and a ViewFrame handle in the drawing. Run drives
 * CreateLayoutSheet through numbered stages, and a shared step string records the stage reached so
 * that any failure is reported with that stage. The layout is created first and its page setup
 * applied, then the ViewFrame and the first ProfileView in model space are measured. Next the two
 * viewports are appended, each is aimed at its geometry, and the title block is drawn. Every
 * paper-space edit runs inside WithLayoutCurrent, which makes the new layout current, wraps one
 * committed transaction and restores the previous layout and working database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalraRel.C3D.Automation.Pipes;
namespace JalraRel.C3D.Automation.Sheets;
internal static class CreatePPLayoutCommand
{
    // ── Sheet size table (landscape width, height) in inches ─────────────────
    // ANSI / Architectural and ISO sheet sizes (landscape orientation).
    private static readonly Dictionary<string, (double W, double H)> SheetSizes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["ANSI A"] = (11.0, 8.5),
            ["ANSI B"] = (17.0, 11.0),
            ["ANSI C"] = (22.0, 17.0),
            ["ANSI D"] = (34.0, 22.0),
            ["ANSI E"] = (44.0, 34.0),
            ["ARCH C"] = (24.0, 18.0),
            ["ARCH D"] = (36.0, 24.0),
            ["ARCH E"] = (48.0, 36.0),
            ["A1"] = (33.1, 23.4),
            ["A0"] = (46.8, 33.1),
        };
    // Canonical media-name candidates for each sheet size, in priority order.
    private static readonly Dictionary<string, string[]> MediaNameMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["ARCH D"] = ["ARCH_D_(36.00_x_24.00_Inches)", "ARCH_D"],
            ["ANSI D"] = ["ANSI_D_(34.00_x_22.00_Inches)", "ANSI_D"],
            ["ANSI C"] = ["ANSI_C_(17.00_x_22.00_Inches)", "ANSI_C"],
            ["ANSI E"] = ["ANSI_E_(34.00_x_44.00_Inches)", "ANSI_E"],
            ["A1"] = ["ISO_A1_(594.00_x_841.00_MM)", "ISO_A1"],
            ["A0"] = ["ISO_A0_(841.00_x_1189.00_MM)", "ISO_A0"],
        };
    /// <summary>
    /// Wraps any failure in a new exception whose message is prefixed with the last stage reached,
    /// for example "[step:read-viewframe] ViewFrame handle 2A0 not found in drawing.", and keeps
    /// the original as the inner exception.
    /// </summary>
    public static string Run(Document doc, Database db, PipeRequest p)
    {
        string step = "init";
        try { return CreateLayoutSheet(doc, db, p, ref step); }
        catch (Exception ex) { throw new Exception($"[step:{step}] {ex.Message}", ex); }
    }
    /// <summary>
    /// Each stage assigns step before it starts, and step is passed by reference, so Run can still
    /// read the last value after an exception escapes from any later stage.
    /// </summary>
    private static string CreateLayoutSheet(Document doc, Database db, PipeRequest p, ref string step)
    {
        // ── 1. Parse params ──────────────────────────────────────────────────
        step = "parse-params";
        var sheetName = p.SheetName ?? throw new ArgumentException("sheetName is required.");
        var viewFrameHandle = p.ViewFrameHandle?.Trim() ?? throw new ArgumentException("viewFrameHandle is required.");
        var sheetSizeName = p.Scale ?? "ARCH D";
        var paramsJObj = JObject.Parse(p.RawJson ?? "{}");
        sheetSizeName = paramsJObj["sheetSize"]?.ToString()
            ?? throw new ArgumentException("sheetSize is required (e.g. \"ARCH D\", \"ANSI D\").");
        if (p.HorizontalScale == null) throw new ArgumentException("horizontalScale is required (e.g. \"1:600\").");
        if (p.VerticalScale == null) throw new ArgumentException("verticalScale is required (e.g. \"1:60\").");
        // The attributes are deep-cloned so the request object stays unchanged, and ??= writes the
        // two scale entries only when the caller did not supply them.
        var titleAttrs = p.Attributes?.DeepClone() as JObject ?? new JObject();
        titleAttrs["SCALE_H"] ??= p.HorizontalScale.ToString();
        titleAttrs["SCALE_V"] ??= p.VerticalScale.ToString();
        // An unknown size fails before any layout is created, and the message lists every valid
        // key.
        if (!SheetSizes.TryGetValue(sheetSizeName, out var sz))
            throw new ArgumentException($"Unknown sheetSize '{sheetSizeName}'. Valid: {string.Join(", ", SheetSizes.Keys)}");
        double W = sz.W, H = sz.H;
        // Compute page geometry (stacked bottom-up: title block, profile, plan)
        double margin = paramsJObj["marginFraction"]?.Value<double>() ?? 0.021;
        double planFrac = paramsJObj["planFraction"]?.Value<double>() ?? 0.479;
        double profFrac = paramsJObj["profileFraction"]?.Value<double>() ?? 0.333;
        double tbFrac = paramsJObj["titleFraction"]?.Value<double>() ?? 0.104;
        double totalUsed = margin * 2.0 + tbFrac + profFrac + planFrac;
        // Whatever height the margins and the three blocks leave unused is split into two equal
        // gaps: one between title and profile, and one between profile and plan. With the
        // defaults, 0.042 + 0.104 + 0.333 + 0.479 = 0.958, which gives a gap fraction of 0.021.
        // When the fractions sum to 1 or more the gap is 0 and the blocks simply touch.
        double adFrac = totalUsed < 1.0 ? (1.0 - totalUsed) / 2.0 : 0.0;
        double mY = margin * H;   // vertical margin
        double tbH = tbFrac * H;   // title block height
        double adY = adFrac * H;   // vertical spacing between blocks
        double mX = margin * W;   // horizontal margin
        // Worked example for ARCH D (36 x 24) with the default fractions: title 0.504 to 3.0,
        // profile 3.504 to 11.496, plan 12.0 to 23.496, and a viewport width of 36 - 2 x 0.756 =
        // 34.488. This leaves a top margin of 0.504, equal to the bottom one.
        double tbBot = mY;        // title block bottom
        double tbTop = tbBot + tbH;  // title block top
        double profBot = tbTop + adY;  // bottom of profile block
        double profH = profFrac * H;   // profile block height
        double profTop = profBot + profH;
        double planBot = profTop + adY;  // bottom of plan block
        double planH = planFrac * H;     // plan block height
        double planTop = planBot + planH;
        double ppWidth = W - mX * 2.0;  // viewport width (both blocks)
        double planCenterX = W / 2.0;
        double planCenterY = (planBot + planTop) / 2.0;
        double profCenterX = W / 2.0;
        double profCenterY = (profBot + profTop) / 2.0;
        var layoutName = SanitizeName(sheetName);
        // ── 2. Create layout ─────────────────────────────────────────────────
        step = "create-layout";
        // Switch WorkingDatabase explicitly so CreateLayout targets this drawing.
        var savedWDB = HostApplicationServices.WorkingDatabase;
        // LayoutManager works on the working database, so it is pointed at db here and put back in
        // the finally block even if creation fails.
        HostApplicationServices.WorkingDatabase = db;
        try
        {
            using (doc.LockDocument())
            {
                var lm = LayoutManager.Current;
                // An existing layout with the same sanitized name is deleted first, so running the
                // command again replaces the sheet instead of failing on the duplicate.
                if (!lm.GetLayoutId(layoutName).IsNull)
                    lm.DeleteLayout(layoutName);
                lm.CreateLayout(layoutName);
            }
        }
        finally { HostApplicationServices.WorkingDatabase = savedWDB; }
        // ── 3. Set page setup (plotter + sheet size + rotation) ──────────────
        step = "page-setup";
        // Failures in page setup are swallowed inside SetupPageSetup, so the run goes on with the
        // layout's default plot settings.
        SetupPageSetup(doc, db, layoutName, sheetSizeName);
        // ── 4. Read ViewFrame geometry ───────────────────────────────────────
        step = "read-viewframe";
        Extents3d vfExtents = default;
        double vfRotation = 0.0;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The handle is parsed as hexadecimal, so a value that is not hex throws a
            // FormatException here and is reported under read-viewframe.
            var handleVal = Convert.ToInt64(viewFrameHandle, 16);
            var vfHandle = new Handle(handleVal);
            if (!db.TryGetObjectId(vfHandle, out var vfId) || vfId.IsNull)
                throw new InvalidOperationException(
                    $"ViewFrame handle {viewFrameHandle} not found in drawing.");
            try
            {
                var vfEnt = (Entity)tr.GetObject(vfId, OpenMode.ForRead);
                vfExtents = vfEnt.GeometricExtents;
                // The rotation comes from the entity's OCS X axis and is read through reflection;
                // it is 0 whenever that axis cannot be read.
                vfRotation = GetOcsXAxisAngle(vfEnt);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Could not read ViewFrame {viewFrameHandle}: {ex.Message}", ex);
            }
            tr.Commit();
        }
        // ── 5. Locate ProfileView from ModelSpace ────────────────────────────
        step = "find-profileview";
        double profCX = 0.0, profCY = 0.0, profNaturalH = 0.0;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Scans model space in order and keeps only the first entity whose runtime type name
            // contains ProfileView. Entities that fail to open are skipped.
            foreach (ObjectId eid in ms)
            {
                Autodesk.AutoCAD.DatabaseServices.Entity? ent;
                try { ent = tr.GetObject(eid, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity; }
                catch { continue; }
                if (ent == null) continue;
                var typeName = ent.GetType().Name;
                if (typeName.Contains("ProfileView") ||
                    typeName.Contains("AeccProfileView"))
                {
                    try
                    {
                        var profExtents = ent.GeometricExtents;
                        profCX = (profExtents.MinPoint.X + profExtents.MaxPoint.X) / 2.0;
                        profCY = (profExtents.MinPoint.Y + profExtents.MaxPoint.Y) / 2.0;
                        var profW = profExtents.MaxPoint.X - profExtents.MinPoint.X;
                        // The view height is the larger of the profile's real height and the
                        // height needed for its full width to fit the profile viewport's aspect
                        // ratio, plus 6% padding. For ARCH D the aspect is 34.488 / 7.992 ≈ 4.32,
                        // so a profile 2000 wide and 300 tall gives 2000 / 4.32 ≈ 463 > 300, hence
                        // about 491.
                        profNaturalH = Math.Max(
                            profExtents.MaxPoint.Y - profExtents.MinPoint.Y,
                            profW / (ppWidth / profH)) * 1.06;
                        break;
                    }
                    catch { break; }
                }
            }
            tr.Commit();
        }
        // ── 6. Create PP_VP + PV_VP ──────────────────────────────────────────
        step = "create-viewports";
        ObjectId ppVpId = ObjectId.Null;
        ObjectId pvVpId = ObjectId.Null;
        var lastStep = "start";
        try
        {
        // Nested wrapping: a failure here reads like "[step:create-viewports] [cv:append-plan-vp]
        // ...", naming both the stage and the sub-step inside the delegate.
        WithLayoutCurrent(doc, db, layoutName, tr =>
        {
            lastStep = "get-nod"; // GetNamedObjectsDictionary equivalent
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            lastStep = "get-layout-dict";
            if (!nod.Contains("ACAD_LAYOUT"))
                throw new InvalidOperationException("ACAD_LAYOUT not found in NamedObjectsDictionary.");
            var layoutDict = (DBDictionary)tr.GetObject(
                nod.GetAt("ACAD_LAYOUT"), OpenMode.ForRead);
            lastStep = "find-layout";
            // Unlike FindLayoutId, which returns a null id, a missing layout here throws, because
            // the viewports have nowhere to go.
            if (!layoutDict.Contains(layoutName))
                throw new InvalidOperationException($"Layout '{layoutName}' not found in ACAD_LAYOUT dict.");
            var layoutId = layoutDict.GetAt(layoutName);
            lastStep = "open-layout";
            var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
            lastStep = "open-ps";
            var ps = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
            // Erase any leftover non-builtin viewports (safety net)
            lastStep = "erase-old-vps";
            // Deletes every viewport except number 1, so only the two created below remain besides
            // it; per-entity failures are ignored.
            foreach (ObjectId id in ps)
            {
                try
                {
                    var vp = tr.GetObject(id, OpenMode.ForRead) as Viewport;
                    if (vp != null && vp.Number != 1) tr.GetObject(id, OpenMode.ForWrite).Erase();
                }
                catch { }
            }
            // PP_VP — plan view viewport
            lastStep = "append-plan-vp";
            var planVp = new Viewport
            {
                CenterPoint = new Point3d(planCenterX, planCenterY, 0.0),
                Width = ppWidth,
                Height = planH,
            };
            ppVpId = ps.AppendEntity(planVp);
            tr.AddNewlyCreatedDBObject(planVp, true);
            // On is set only after the viewport has been appended and registered with the
            // transaction, so that it is database-resident at that point.
            planVp.On = true;
            // PV_VP — profile view viewport
            lastStep = "append-prof-vp";
            var profVp = new Viewport
            {
                CenterPoint = new Point3d(profCenterX, profCenterY, 0.0),
                Width = ppWidth,
                Height = profH,
            };
            pvVpId = ps.AppendEntity(profVp);
            tr.AddNewlyCreatedDBObject(profVp, true);
            profVp.On = true;
            lastStep = "done";
        });
        }
        catch (Exception ex)
        {
            throw new Exception($"[cv:{lastStep}] {ex.Message}", ex);
        }
        // ── 7. Set plan viewport view ────────────────────────────────────────
        step = "set-plan-viewport";
        double cx = (vfExtents.MinPoint.X + vfExtents.MaxPoint.X) / 2.0;
        double cy = (vfExtents.MinPoint.Y + vfExtents.MaxPoint.Y) / 2.0;
        double vfW = vfExtents.MaxPoint.X - vfExtents.MinPoint.X;
        double vfH = vfExtents.MaxPoint.Y - vfExtents.MinPoint.Y;
        // The extents are axis-aligned, so for a rotated frame the width and height are recombined
        // with |cos| and |sin|. At 90 degrees this swaps them: cos = 0, sin = 1, so the visible
        // width becomes vfH and the visible height becomes vfW.
        if (Math.Abs(vfRotation) > 0.001)
        {
            var cosA = Math.Abs(Math.Cos(vfRotation));
            var sinA = Math.Abs(Math.Sin(vfRotation));
            var visW = vfW * cosA + vfH * sinA;
            var visH = vfW * sinA + vfH * cosA;
            vfW = visW;
            vfH = visH;
        }
        // Same fit rule as the profile, with 5% padding. For ARCH D the plan aspect is 34.488 /
        // 11.496 = 3.0, so a frame 900 by 200 gives max(200, 300) x 1.05 = 315.
        double planViewH = Math.Max(vfH, vfW / (ppWidth / planH)) * 1.05;
        // The twist is the negated frame rotation, so that a rotated frame is turned back to run
        // level across the sheet.
        SetViewportView(doc, db, layoutName, ppVpId.Handle.ToString(),
            cx, cy, planViewH, -vfRotation);
        // ── 8. Set profile viewport view ─────────────────────────────────────
        step = "set-profile-viewport";
        // When no ProfileView was found, or its extents failed, the profile viewport keeps
        // whatever view it was created with.
        if (profNaturalH > 1e-6)
            SetViewportView(doc, db, layoutName, pvVpId.Handle.ToString(),
                profCX, profCY, profNaturalH, 0.0);
        // ── 9. Draw title block ──────────────────────────────────────────────
        step = "title-block";
        DrawTitleBlockBorders(doc, db, layoutName, W, H, mX, tbBot, tbTop, titleAttrs);
        // ── 10. Return success JSON ──────────────────────────────────────────
        step = "serialize-result";
        // sheetName holds the sanitized layout name that was actually created, not the raw request
        // value. The region numbers are in the units of the SheetSizes table, and the rotation is
        // converted from radians to degrees.
        return JsonConvert.SerializeObject(new
        {
            ok = true,
            action = "create_pp_layout",
            sheetName = layoutName,
            sheetSize = sheetSizeName,
            planVpHandle = ppVpId.Handle.ToString(),
            profileVpHandle = pvVpId.Handle.ToString(),
            sheetWidthMm = W,
            sheetHeightMm = H,
            regions = new
            {
                title = new { bottom = tbBot, top = tbTop, height = tbH },
                profile = new { bottom = profBot, top = profTop, height = profH },
                plan = new { bottom = planBot, top = planTop, height = planH },
                viewportWidth = ppWidth
            },
            viewFrameHandle,
            viewCenter = new { x = cx, y = cy },
            planViewH,
            profViewH = profNaturalH,
            rotationDeg = vfRotation * 180.0 / Math.PI
        });
    }
    // ── Page Setup ────────────────────────────────────────────────────────────
    private static void SetupPageSetup(Document doc, Database db,
        string layoutName, string sheetSizeName)
    {
        // Any exception anywhere in page setup is swallowed, and a layout that cannot be found
        // returns without changes.
        try
        {
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var layoutId = FindLayoutId(db, tr, layoutName);
            if (layoutId.IsNull) return;
            var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForWrite);
            var psv = PlotSettingsValidator.Current;
            // The validator works on a detached PlotSettings copied from the layout, and the
            // result is copied back into the layout only at the end, just before commit.
            var ps = new PlotSettings(false);
            ps.CopyFrom(layout);
            // Plotter: use the first plotter configuration that is accepted.
            string[] plotterNames =
            {
                "AutoCAD PDF (General Documentation).pc3",
                "DWF6 ePlot.pc3",
                "AutoCAD PDF (High Quality Print).pc3",
            };
            foreach (var pn in plotterNames)
            {
                // The first plotter name accepted without an exception wins. RefreshLists reloads
                // the media list for that device before media names are queried.
                try { psv.SetPlotConfigurationName(ps, pn, null); psv.RefreshLists(ps); break; }
                catch { }
            }
            // Paper size: try exact media name candidates, then dimension fallback
            var mediaCandidates = MediaNameMap.TryGetValue(sheetSizeName, out var mc) ? mc : [];
            bool mediaSet = false;
            foreach (var mName in mediaCandidates)
            {
                // Each candidate is compared without case against the device's canonical media
                // names; the first one the validator accepts ends both loops.
                var canonicalList = psv.GetCanonicalMediaNameList(ps);
                foreach (var canonical in canonicalList)
                {
                    if (!canonical.Equals(mName, StringComparison.OrdinalIgnoreCase)) continue;
                    try { psv.SetCanonicalMediaName(ps, canonical); mediaSet = true; break; }
                    catch { }
                }
                if (mediaSet) break;
            }
            // Fallback: takes the first media name that contains both whole-number dimensions, for
            // example "36" and "24" for ARCH D, and stops at the first one that is accepted.
            if (!mediaSet && SheetSizes.TryGetValue(sheetSizeName, out var dims))
            {
                // Search by dimension digits in the media name list
                string wStr = ((int)dims.W).ToString();
                string hStr = ((int)dims.H).ToString();
                foreach (var name in psv.GetCanonicalMediaNameList(ps))
                {
                    if (name.Contains(wStr) && name.Contains(hStr))
                    {
                        try { psv.SetCanonicalMediaName(ps, name); break; }
                        catch { }
                    }
                }
            }
            // The sizes in the table are landscape, and the viewports are laid out for that width,
            // so media that is stored portrait is rotated by 90 degrees.
            psv.SetPlotRotation(ps, ps.PlotPaperSize.X < ps.PlotPaperSize.Y
                ? PlotRotation.Degrees090 : PlotRotation.Degrees000);
            // The orientation applies to the media actually chosen, whichever path picked it.
            layout.CopyFrom(ps);
            tr.Commit();
        }
        }
        catch { } // page setup is best-effort; viewport geometry is what matters
    }
    /// <summary>
    /// Sets a viewport's view target (ViewCenter at the origin), view height, and twist angle, then locks it.
    /// </summary>
    private static void SetViewportView(Document doc, Database db,
        string layoutName, string vpHandleStr,
        double centerX, double centerY, double viewHeight, double twistAngle)
    {
        // Both the plan and the profile viewport are aimed through this method, each in its own
        // committed transaction, with the layout made current around it. A handle that does not
        // resolve, or an object that is not a Viewport, returns without changes.
        WithLayoutCurrent(doc, db, layoutName, tr =>
        {
            var handle = new Handle(Convert.ToInt64(vpHandleStr, 16));
            if (!db.TryGetObjectId(handle, out var vpId) || vpId.IsNull)
                return;
            var vp = tr.GetObject(vpId, OpenMode.ForWrite) as Viewport;
            if (vp is null) return;
            // With ViewCenter at the origin of the view plane, the model point placed in
            // ViewTarget shows at the middle of the viewport, and the twist turns the view about
            // it.
            vp.ViewTarget = new Point3d(centerX, centerY, 0.0);
            vp.ViewCenter = Point2d.Origin;
            vp.ViewHeight = viewHeight;
            vp.TwistAngle = twistAngle;
            vp.On = true;
            // Locking is attempted last, and a failure there does not undo the view settings made
            // above.
            try { vp.Locked = true; } catch { }
        });
    }
    // ── Title Block ───────────────────────────────────────────────────────────
    // Draws the title block borders and text on the PELVOVEL-TITLE layer.
    private static void DrawTitleBlockBorders(
        Document doc, Database db, string layoutName,
        double W, double H,
        double tbX, double tbY, double tbTop, JObject? attrs)
    {
        // All geometry is in paper-space sheet units. The block spans the sheet width inside the
        // side margins and is divided into a left strip ending at 45%, a middle column ending at
        // 72%, and a right column.
        WithLayoutCurrent(doc, db, layoutName, tr =>
        {
            var layoutId = FindLayoutId(db, tr, layoutName);
            if (layoutId.IsNull) return;
            var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
            var ps = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
            // Ensure PELVOVEL-TITLE layer exists (green / colorIndex=3)
            EnsureLayer(db, tr, "PELVOVEL-TITLE", 3);
            // ── Coordinate mapping helper ─────────────────────────────────────
            // All fractions are relative to the title block (x0..x1, y0..y1).
            double x0 = tbX;
            double x1 = W - tbX;
            double y0 = tbY;
            double y1 = tbTop;
            double tbH = y1 - y0;
            double tbInnerW = x1 - x0;
            // For ARCH D, tbH = 2.496 gives labels 0.300 high and values 0.474 high, while
            // tbInnerW = 34.488 puts the column dividers at x = 16.276 and 25.587.
            double inner = tbInnerW * 0.005;                 // small inner padding
            double textH = tbH * 0.04;                  // text offset from cell bottom
            double labelH = tbH * 0.12;                 // label text height
            double valueH = tbH * 0.19;                 // value text height
            // ── Outer border ──────────────────────────────────────────────────
            AddLine(ps, tr, x0, y0, x1, y0);       // bottom
            AddLine(ps, tr, x1, y0, x1, y1);       // right
            AddLine(ps, tr, x1, y1, x0, y1);       // top
            AddLine(ps, tr, x0, y1, x0, y0);       // left
            // ── Left strip ends at 45% of TB width ────────────────────────────
            double seg2_z1 = x0 + tbInnerW * 0.45;
            // ── Middle column ends at 72% of TB width ─────────────────────────
            double seg1_z1 = x0 + tbInnerW * 0.72;
            AddLine(ps, tr, seg2_z1, y0, seg2_z1, y1);
            AddLine(ps, tr, seg1_z1, y0, seg1_z1, y1);
            // Left strip divider (PROJECT / TITLE) at 52% of TB height
            double midY = y0 + tbH * 0.52;
            AddLine(ps, tr, x0, midY, seg2_z1, midY);
            // Right column dividers at 67% and 33% of TB height
            double rowA_top = y0 + tbH * 0.67;
            double rowB_top = y0 + tbH * 0.33;
            AddLine(ps, tr, seg1_z1, rowA_top, x1, rowA_top);
            AddLine(ps, tr, seg1_z1, rowB_top, x1, rowB_top);
            // ── Text: left strip (PROJECT / TITLE) ────────────────────────────
            AddText(ps, tr, "PROJECT", x0 + inner, midY + textH, labelH, tbInnerW * 0.4);
            // Each value sits above its label: the label height times 1.4 (or 1.3 in the middle
            // and lower right cells) is added to the label's baseline offset. A missing attribute
            // prints as empty text.
            AddTextNoBG(ps, tr, attrs?["PROJECT"]?.ToString() ?? "", x0 + inner, midY + textH + labelH * 1.4, valueH, tbInnerW * 0.4);
            AddText(ps, tr, "TITLE", x0 + inner, y0 + textH, labelH, tbInnerW * 0.4);
            AddTextNoBG(ps, tr, attrs?["TITLE"]?.ToString() ?? "", x0 + inner, y0 + textH + labelH * 1.4, valueH, tbInnerW * 0.4);
            // ── Text: middle column (DESCRIPTION / DRAWN BY / DATE) ──────────
            double midX = seg2_z1 + inner;
            double midSeg2_h = (seg1_z1 - seg2_z1) * 0.95;
            AddText(ps, tr, "DESCRIPTION", midX, y0 + tbH * 0.6, labelH, midSeg2_h);
            AddTextNoBG(ps, tr, attrs?["SUBTITLE"]?.ToString() ?? "", midX, y0 + tbH * 0.6 + labelH * 1.3, valueH * 0.85, midSeg2_h);
            AddText(ps, tr, "DRAWN BY", midX, y0 + tbH * 0.3, labelH, midSeg2_h);
            AddTextNoBG(ps, tr, attrs?["DRAWN_BY"]?.ToString() ?? "", midX, y0 + tbH * 0.3 + labelH * 1.3, valueH * 0.85, midSeg2_h);
            AddText(ps, tr, "DATE", midX, y0 + textH, labelH, midSeg2_h);
            // When no DATE attribute is given, today's local date is printed in yyyy-MM-dd form.
            AddTextNoBG(ps, tr, attrs?["DATE"]?.ToString() ?? DateTime.Today.ToString("yyyy-MM-dd"),
                    midX, y0 + textH + labelH * 1.3, valueH * 0.85, midSeg2_h);
            // ── Text: right column (SHEET NO / H.SCALE / V.SCALE) ─────────────
            double rightX = seg1_z1 + inner;
            double rightW = (x1 - seg1_z1) * 0.95;
            AddText(ps, tr, "SHEET",      rightX, rowA_top + textH, labelH, rightW);
            AddTextNoBG(ps, tr, attrs?["SHEET_NO"]?.ToString() ?? "", rightX, rowA_top + textH + labelH * 1.4, valueH * 1.2, rightW);
            AddText(ps, tr, "HORIZ SCALE",        rightX, rowB_top + textH, labelH, rightW);
            // SCALE_H and SCALE_V are always filled in CreateLayoutSheet before drawing, so the
            // request's scale values appear here unless the caller's attributes already held them.
            AddTextNoBG(ps, tr, attrs?["SCALE_H"]?.ToString() ?? GetHScale(attrs), rightX, rowB_top + textH + labelH * 1.3, valueH * 0.9, rightW);
            AddText(ps, tr, "VERT SCALE",     rightX, y0 + textH, labelH, rightW);
            AddTextNoBG(ps, tr, attrs?["SCALE_V"]?.ToString() ?? GetVScale(attrs), rightX, y0 + textH + labelH * 1.3, valueH * 0.9, rightW);
        });
    }
    // ── Small DB helpers ──────────────────────────────────────────────────────
    private static void AddLine(BlockTableRecord ps, Transaction tr,
        double x0, double y0, double x1, double y1)
    {
        // Every title-block line goes on PELVOVEL-TITLE, so EnsureLayer has to run before the
        // first call in the same transaction.
        var line = new Line(new Point3d(x0, y0, 0.0), new Point3d(x1, y1, 0.0));
        line.Layer = "PELVOVEL-TITLE";
        ps.AppendEntity(line);
        tr.AddNewlyCreatedDBObject(line, true);
    }
    private static void AddText(BlockTableRecord ps, Transaction tr,
        string content, double x, double y, double h, double w)
    {
        var mt = new MText();
        // The \C8; MText code gives labels color index 8, while AddTextNoBG leaves values in the
        // layer color.
        mt.Contents = "\\C8;" + content;
        mt.Location = new Point3d(x, y, 0.0);
        mt.TextHeight = h;
        mt.Width = w;
        mt.Layer = "PELVOVEL-TITLE";
        ps.AppendEntity(mt);
        tr.AddNewlyCreatedDBObject(mt, true);
    }
    private static void AddTextNoBG(BlockTableRecord ps, Transaction tr,
        string content, double x, double y, double h, double w)
    {
        var mt = new MText();
        mt.Contents = content;
        mt.Location = new Point3d(x, y, 0.0);
        mt.TextHeight = h;
        mt.Width = w;
        mt.Layer = "PELVOVEL-TITLE";
        ps.AppendEntity(mt);
        tr.AddNewlyCreatedDBObject(mt, true);
    }
    private static void EnsureLayer(Database db, Transaction tr, string name, short colorIndex)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // An existing layer is left as it is, with no color change, so only a newly created layer
        // gets the given ACI color.
        if (lt.Has(name)) return;
        // The table is opened again for write before Add.
        tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
        var lr = new LayerTableRecord { Name = name, Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex) };
        lt.Add(lr);
        tr.AddNewlyCreatedDBObject(lr, true);
    }
    private static ObjectId FindLayoutId(Database db, Transaction tr, string layoutName)
    {
        // Returns ObjectId.Null instead of throwing when either the layout dictionary or the named
        // layout is absent, and callers treat that as a no-op.
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains("ACAD_LAYOUT")) return ObjectId.Null;
        var layoutDict = (DBDictionary)tr.GetObject(nod.GetAt("ACAD_LAYOUT"), OpenMode.ForRead);
        if (!layoutDict.Contains(layoutName)) return ObjectId.Null;
        return layoutDict.GetAt(layoutName);
    }
    private static void WithLayoutCurrent(Document doc, Database db,
        string layoutName, Action<Transaction> body)
    {
        // Order matters: first the working database, then the document lock, then the current
        // layout, then the transaction. Each is undone in reverse, so the previous layout and
        // database return even when body throws, and in that case the transaction is not
        // committed.
        var saved = HostApplicationServices.WorkingDatabase;
        HostApplicationServices.WorkingDatabase = db;
        try
        {
            using (doc.LockDocument())
            {
                var lm = LayoutManager.Current;
                var savedLayoutName = lm.CurrentLayout;
                lm.CurrentLayout = layoutName;
                try
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        body(tr);
                        tr.Commit();
                    }
                }
                finally
                {
                    // A failure to restore the previous layout is swallowed, so it cannot hide an
                    // exception from body.
                    try { lm.CurrentLayout = savedLayoutName; }
                    catch { /* restore best-effort */ }
                }
            }
        }
        finally { HostApplicationServices.WorkingDatabase = saved; }
    }
    // ── Utility helpers ───────────────────────────────────────────────────────
    private static string GetHScale(JObject? titleData) => titleData?["SCALE_H"]?.ToString() ?? "";
    private static string GetVScale(JObject? titleData) => titleData?["SCALE_V"]?.ToString() ?? "";
    // Read OCS X-axis angle of a Viewport / AeccViewFrame.
    // Works without direct references to the Viewport or AeccDbMgd.Extension types.
    private static double GetOcsXAxisAngle(Entity ent)
    {
        try
        {
            var ocsProp = ent.GetType().GetProperty("Ocs");
            if (ocsProp == null) return 0.0;
            var ocsObj = ocsProp.GetValue(ent);
            // The Ocs value is read dynamically and its Xaxis is cast to Vector3d; Atan2 then
            // gives the angle in radians, for example an X axis of (0, 1) yields π/2. Any failure
            // along the way returns 0.
            var xAxis = (Vector3d)((dynamic)ocsObj).Xaxis;
            return Math.Atan2(xAxis.Y, xAxis.X);
        }
        catch
        {
            return 0.0;
        }
    }
    private static string SanitizeName(string? name)
    {
        name = (name ?? "Sheet").Trim();
        // Each listed character becomes an underscore, so "Sheet 1/2" becomes "Sheet 1_2", and the
        // result is cut to 255 characters. A null name becomes "Sheet".
        const string forbidden = "<>/\\\"?*|:;";
        foreach (var ch in forbidden) name = name.Replace(ch, '_');
        return name.Length > 255 ? name.Substring(0, 255) : name;
    }
}
