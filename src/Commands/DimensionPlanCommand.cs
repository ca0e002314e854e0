/*
 * Builds automatic dimensions for the active floor plan. Execute calls RunDimensioning, which
 * gathers the storey's walls, finds the outermost face on each of the four sides through
 * FindOuterTargets and checks the spans. It then works inside a single transaction: it duplicates
 * the view, hides callout markers, adds overall and jog strings (plus window and room strings when
 * their flags are set), hides helper planes elsewhere, fits the crop and places the copy on a new
 * sheet. Jog strings come from per-side outline profiles: ProfileBreaks finds the level changes,
 * DropInOpenings removes those inside door or window bands, and BuildJogString turns the rest into
 * witnesses. Targets and Side carry the shared extents; any Side or witness that is inset from its
 * face needs a reference plane, and the document is regenerated before those planes' references
 * are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAI.Services;

namespace RevitAI.Commands
{
    /// <summary>
    /// Manual mode lets RunDimensioning open, commit or roll back its own Transaction, so all of
    /// its edits become one undo step.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DimensionPlanCommand : IExternalCommand
    {
        // Axes: X = horizontal (left→right), Y = vertical (bottom→top).

        const SnapMode DEFAULT_SNAP = SnapMode.Stud;
        /// <summary>
        /// Walls at least this wide (9 inches) are measured at their outer face with no inset, both
        /// in FindOuterTargets and in CollectJogFaces. In Stud mode, thinner walls are moved inward
        /// by the thickness of their exterior layers.
        /// </summary>
        private const double THICK_TOTAL_FEET = 0.75;
        /// <summary>
        /// This is a paper distance, converted to model feet as inches / 12 * scale. At 1:48 it
        /// gives 3 / 12 * 48 = 12 ft between the outer wall faces and the overall strings.
        /// </summary>
        private const double OFFSET_PAPER_INCHES = 3.0;
        private const double RING_SPACING_PAPER_INCHES = 0.5;
        /// <summary>
        /// A normal counts as pointing along X or Y when that component is above 0.99, which is
        /// within about 8 degrees. Its complement, 0.01, is the largest |Z| a normal may have and
        /// still count as a side face.
        /// </summary>
        private const double NORMAL_TOLERANCE = 0.99;
        /// <summary>
        /// Width or depth below 1 ft or above 100000 ft makes SpansAreSane fail, and the run aborts
        /// before any transaction starts.
        /// </summary>
        private const double MIN_REASONABLE_SPAN = 1.0;
        private const double MAX_REASONABLE_SPAN = 100000.0;
        /// <summary>
        /// An angled wall's bounding box must extend more than 1 ft past the straight-face extent
        /// on a side for that side to count as open.
        /// </summary>
        private const double OPEN_SIDE_TOL_FEET = 1.0;
        /// <summary>
        /// A stair must stick out more than 1 ft past the wall box to be considered at all. A side
        /// is moved out to a stair edge only when the gain is more than 1 ft.
        /// </summary>
        private const double STAIR_PROJECT_TOL_FEET = 1.0;
        /// <summary>
        /// The stair box is sampled on a 6 x 6 grid, giving 36 points. A share of 0.3 needs at
        /// least 11 hits, because 11/36 is about 0.306 and 10/36 is about 0.278.
        /// </summary>
        private const double STAIR_COVERAGE_MIN = 0.3;
        private const int STAIR_COVERAGE_GRID = 6;
        /// <summary>
        /// These set the fallback storey band, from 4 ft below to 8 ft above the view level.
        /// StoryBounds uses it when no room level is available.
        /// </summary>
        private const double STORY_DOWN_FEET = 4.0;
        private const double STORY_UP_FEET = 8.0;
        /// <summary>
        /// The jog string offset uses the same paper-to-model conversion. At 1:48 it is 2.5 / 12 *
        /// 48 = 10 ft outside the raw extent.
        /// </summary>
        private const double JOG_OFFSET_PAPER_INCHES = 2.5;
        /// <summary>
        /// Jog witnesses closer than 9 inches are merged in BuildJogString. A profile end within 9
        /// inches of the building extreme also earns a corner witness in EndsIfReached.
        /// </summary>
        private const double MIN_JOG_FEET = 0.75;
        /// <summary>
        /// In ProfileBreaks, level differences up to 2.5 inches count as the same level, so smaller
        /// steps make no break.
        /// </summary>
        private const double MIN_JOG_STEP_FEET = 2.5 / 12.0;
        /// <summary>
        /// In ProfileBreaks, any stretch of the profile narrower than 9 inches is dissolved into a
        /// neighbouring level.
        /// </summary>
        private const double MIN_JOG_WIDTH_FEET = 0.75;
        /// <summary>
        /// Each opening's plan box is widened by 0.5 ft on both ends. A window spanning X 10 to 13
        /// gives the band 9.5 to 13.5, and jog breaks strictly inside that band are dropped.
        /// </summary>
        private const double OPENING_JAMB_FEET = 0.5;
        /// <summary>
        /// A wall face matches a break or a target coordinate only if its centre lies within 2
        /// inches of it. MatchFace and RoomBoundaryFaceRef both use this limit.
        /// </summary>
        private const double FACE_MATCH_FEET = 2.0 / 12.0;
        /// <summary>
        /// The extrusion height of each footprint solid. Only the top face of the union is read
        /// later, so any positive height works.
        /// </summary>
        private const double SILHOUETTE_SOLID_HEIGHT = 1.0;
        /// <summary>
        /// Each footprint is widened by a quarter inch on all sides, so walls that just meet at a
        /// corner overlap and fuse in the union.
        /// </summary>
        private const double SILHOUETTE_INFLATE_FEET = 0.25 / 12.0;
        /// <summary>
        /// A jog string with fewer than three witnesses after merging is discarded.
        /// </summary>
        private const int MIN_JOG_WITNESSES = 3;
        /// <summary>
        /// The window string offset: 2 / 12 * scale feet outside the raw extent, which is 8 ft at
        /// 1:48.
        /// </summary>
        private const double WINDOW_OFFSET_PAPER_INCHES = 2.0;
        /// <summary>
        /// Window centres along one side that lie within 3 inches of the previously kept centre are
        /// merged into it.
        /// </summary>
        private const double WINDOW_MERGE_FEET = 0.25;
        /// <summary>
        /// PartitionTracks keeps interior walls in the same track at least 1 ft apart.
        /// </summary>
        private const double MIN_ROOM_SPAN_FEET = 1.0;
        /// <summary>
        /// A model element counts as attached to the building when its box comes within 6 ft of the
        /// wall box. FitCropToDimensions then keeps it inside the crop.
        /// </summary>
        private const double CROP_ATTACH_BUFFER_FEET = 6.0;

        /// <summary>
        /// Each ENABLE flag gates one pass in RunDimensioning. The callout, jog, window and room
        /// passes have their own try blocks, so a failure is logged and earlier dimensions stay.
        /// The overall pass has none, so its exception rolls back the whole run.
        /// </summary>
        private static readonly bool ENABLE_CALLOUT_CLEANUP = true;
        private static readonly bool ENABLE_OVERALL = true;
        private static readonly bool ENABLE_JOGS = true;
        private static readonly bool ENABLE_WINDOWS = false;
        private static readonly bool ENABLE_ROOMS = false;

        /// <summary>
        /// CreateWindowDimensions applies this colour to each window string as a per-view graphic
        /// override.
        /// </summary>
        private static readonly Color WINDOW_LINE_COLOR = new Color(0, 0, 255);
        /// <summary>
        /// HideToolHelperPlanes uses this colour, with a solid line pattern, to override helper
        /// reference planes in the views named as AI dimension views.
        /// </summary>
        private static readonly Color JOG_LINE_COLOR = new Color(0, 0, 0);

        /// <summary>
        /// IsExteriorWall matches these as case-insensitive substrings of the wall type name when
        /// the type's function is not Exterior. Window strings need such a host, and room strings
        /// skip such walls.
        /// </summary>
        private static readonly string[] EXTERIOR_WALL_KEYWORDS =
            { "siding", "shake", "brick", "stone", "stucco", "veneer", "masonry", "cmu" };

        /// <summary>
        /// FitCropToDimensions never counts model elements of these categories, named and numbered
        /// alike, as attached to the building when it sizes the crop.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> CROP_EXCLUDED_CATEGORIES = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Topography,
            (BuiltInCategory)(-2001079),
            BuiltInCategory.OST_Site,
            (BuiltInCategory)(-2001268),
            (BuiltInCategory)(-2006000),
            BuiltInCategory.OST_Mass,
            BuiltInCategory.OST_RvtLinks,
            (BuiltInCategory)(-2001220),
            BuiltInCategory.OST_Cameras,
        };

        /// <summary>
        /// ClearReferenceMarkers hides elements of these categories in the duplicated view only.
        /// </summary>
        private static readonly BuiltInCategory[] CALLOUT_CLEANUP_CATEGORIES =
        {
            (BuiltInCategory)(-2000278),
            BuiltInCategory.OST_GenericAnnotation,
        };

        /// <summary>
        /// Guard failures come back as a Cancelled or Failed DimResult, and their Summary is shown
        /// like a success. Exceptions, including those rethrown after rollback, are shown and
        /// logged here and return Failed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            FileLogger logger = App.Logger;

            try
            {
                // The summary dialog opens only after the transaction has been committed or rolled
                // back inside RunDimensioning.
                DimResult r = RunDimensioning(doc, doc.ActiveView, logger);
                TaskDialog.Show("Auto Dimension", r.Summary);
                return r.RevitResult;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Auto Dimension — Unexpected Error",
                    "An unexpected error occurred:\n\n" + ex.Message +
                    "\n\nSee RevitAI.log for full details.");
                logger.Error("Unexpected failure in DimensionPlanCommand", ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Carries the outcome back to the caller: the Revit result, per-pass counts and the names
        /// of the created view and sheet. Success stays false on every path except a committed run.
        /// </summary>
        public sealed class DimResult
        {
            public Result RevitResult;
            public bool Success;
            public string Summary = "";
            /// <summary>
            /// These hold the number of callout markers hidden and the number of dimension strings
            /// each pass reports.
            /// </summary>
            public int Callout, Overall, Jog, Window, Room;
            public string ViewName = "", SheetName = "";
        }

        /// <summary>
        /// Works on the view passed in rather than reading the UI. The guard and span checks run
        /// before any transaction, so a Cancelled or Failed return leaves the model unchanged.
        /// </summary>
        internal static DimResult RunDimensioning(Document doc, View activeView, FileLogger logger)
        {
            // For example, (true, false, "left", "right") gives "left side" and (true, true, ...)
            // gives "left and right sides". It is called only when at least one flag is true.
            static string OpenSides(bool lo, bool hi, string loName, string hiName)
                => lo && hi ? $"{loName} and {hiName} sides" : (lo ? loName : hiName) + " side";

            // --- Guard: Only act on floor plan views ---
            if (!(activeView is ViewPlan plan) ||
                (plan.ViewType != ViewType.FloorPlan &&
                 plan.ViewType != ViewType.EngineeringPlan))
            {
                // activeView may be null; the pattern test fails for null and ?. keeps the log
                // line from throwing.
                logger.Info($"Auto Dimension cancelled: view '{activeView?.Name}' is not a floor plan.");
                return new DimResult { RevitResult = Result.Cancelled,
                    Summary = "Please run this from a floor plan view. The target view is not a floor plan." };
            }

            // --- Gather this story's envelope walls, straight from the model ---
            // The floor plan's own level elevation gives the story band; walls whose level
            // falls outside it are neighbouring storeys showing through.
            ICollection<ElementId> wallIds = GetEnvelopeWallIds(doc, plan, logger);

            // --- Find overall exterior extents (ortho + angled corner points) ---
            Targets t = FindOuterTargets(doc, wallIds, plan, DEFAULT_SNAP, logger);

            // HasWidth needs both the left and right faces, and HasDepth both the bottom and top
            // faces. One complete pair is enough to continue.
            if (!t.HasWidth && !t.HasDepth)
            {
                logger.Info("Auto Dimension cancelled: no axis-aligned wall faces found.");
                return new DimResult { RevitResult = Result.Cancelled,
                    Summary = "No axis-aligned exterior walls were found in this floor plan, so no overall dimensions could be created. (Angled walls are not dimensioned.)" };
            }

            // Only pairs that were found are checked, so a plan with width but no depth passes on
            // width alone.
            if (!t.SpansAreSane(MIN_REASONABLE_SPAN, MAX_REASONABLE_SPAN, out string spanWhy))
            {
                logger.Error("Auto Dimension aborted: implausible extents — " + spanWhy);
                return new DimResult { RevitResult = Result.Failed,
                    Summary = "The building extents look wrong (" + spanWhy +
                              "); aborting before any change was made.\n\nSee RevitAI.log for details." };
            }

            // --- Suppress the overall width/depth if an angled wall runs past
            // the last straight exterior wall on that side. Jogs/windows/rooms still run. ---
            bool openLeft = t.LeftOpen(OPEN_SIDE_TOL_FEET), openRight = t.RightOpen(OPEN_SIDE_TOL_FEET);
            // Example: straight faces reach X = 0 but an angled wall's box reaches X = -3. Since 3
            // > 1 the left side is open and the width is suppressed. A side whose face was not
            // found is never open.
            bool openBottom = t.BottomOpen(OPEN_SIDE_TOL_FEET), openTop = t.TopOpen(OPEN_SIDE_TOL_FEET);
            t.SuppressWidth = openLeft || openRight;
            t.SuppressDepth = openBottom || openTop;
            // The note is appended to the summary shown to the user, even though dimensioning
            // itself goes ahead.
            string note = string.Empty;
            if (t.SuppressWidth)
            {
                string sides = OpenSides(openLeft, openRight, "left", "right");
                note += $"\n\nWidth was NOT dimensioned: the {sides} end(s) in an angled wall, so " +
                        "the building doesn't terminate in a straight face there. Place the overall width by hand.";
                logger.Info($"Width overall suppressed — open {sides} (true extent runs past the last straight wall).");
            }
            if (t.SuppressDepth)
            {
                string sides = OpenSides(openBottom, openTop, "bottom", "top");
                note += $"\n\nDepth was NOT dimensioned: the {sides} end(s) in an angled wall. Place the overall depth by hand.";
                logger.Info($"Depth overall suppressed — open {sides} (true extent runs past the last straight wall).");
            }

            // Paper offsets pre-scaled to model feet for this view's scale
            // (inches / 12 * scale).
            double offset      = OFFSET_PAPER_INCHES        / 12.0 * plan.Scale;
            // Same conversion as the overall offset. At 1:96 the jog offset is 2.5 / 12 * 96 = 20
            // ft and the window offset is 16 ft.
            double jogOffset   = JOG_OFFSET_PAPER_INCHES    / 12.0 * plan.Scale;
            double winOffset   = WINDOW_OFFSET_PAPER_INCHES / 12.0 * plan.Scale;

            // --- Create dimensions ---
            using (Transaction transaction = new Transaction(doc, "Auto Dimension Plan"))
            {
                // Every later step shares this transaction. The catch below rolls it back on any
                // exception that is not handled locally.
                transaction.Start();
                try
                {
                // --- Duplicate view so dimensions live on a separate AI view ---
                ElementId dupId = plan.Duplicate(ViewDuplicateOption.WithDetailing);
                // All later passes target this duplicate, so the source plan keeps its own
                // annotations. Only HideToolHelperPlanes may still hide helper planes in the
                // source view.
                ViewPlan dimView = (ViewPlan)doc.GetElement(dupId);
                // If renaming fails, the duplicate keeps the name the platform gave it. The sheet
                // title, the log and the summary all read dimView.Name afterwards.
                try { dimView.Name = UniqueViewName(doc, plan.Name + " - Dimensions AI"); }
                catch (Exception ex) { logger.Error("Could not rename duplicated view", ex); }
                // The duplicate inherits the source view's crop; switch it off so the
                // dimensioning works on the whole building.
                try { dimView.CropBoxActive = false; }
                catch (Exception ex) { logger.Error("Could not disable crop on duplicated view", ex); }

                // --- Callout cleanup: hide reference numbers/callout notes ---
                // Done AFTER crop is disabled and BEFORE dimensioning.
                int calloutCount = 0;
                // Runs on the duplicate only, after its crop is off, so markers anywhere in the
                // now uncropped view are included.
                if (ENABLE_CALLOUT_CLEANUP)
                { try { calloutCount = ClearReferenceMarkers(doc, dimView, logger); }
                  catch (Exception ex) { logger.Error("Callout cleanup failed; continuing with dimensioning.", ex); } }

                // --- Record PRE-EXISTING reference planes BEFORE any dimensioning tool adds
                //     helper ones, so "this run's helper planes" = the difference. ---
                HashSet<ElementId> preExistingPlanes = new HashSet<ElementId>(
                    new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).ToElementIds());

                // --- Overall: width and depth strings at the exterior faces of outside walls. ---
                int overallCount = 0;
                // Not wrapped in its own try, so a failure here discards the duplicate view and
                // everything else done in this run.
                if (ENABLE_OVERALL)
                {
                    // Reads SuppressWidth and SuppressDepth, which were set on t before the
                    // transaction started.
                    overallCount = CreateOverallDimensions(doc, dimView, t, offset, logger);
                }

                // ---  Jog Dimensions: outline strings on the four profile sides.
                int jogCount = 0;
                // Jog faces are gathered again from wall geometry inside this pass, independent of
                // the faces FindOuterTargets used.
                if (ENABLE_JOGS)
                {
                    try { jogCount = CreateJogDimensions(doc, dimView, wallIds, t, jogOffset, DEFAULT_SNAP, logger); }
                    catch (Exception ex) { logger.Error("Jog dimensioning failed; overall dimensions kept.", ex); }
                }

                // --- Window dimensioning: centreline strings outside the
                // wall faces on each side with exterior windows, coloured blue.
                int windowCount = 0;
                // Window strings are placed with winOffset, which sits closer to the walls than
                // the jog and overall strings at any scale.
                if (ENABLE_WINDOWS)
                {
                    try { windowCount = CreateWindowDimensions(doc, dimView, wallIds, t, winOffset, DEFAULT_SNAP, logger); }
                    catch (Exception ex) { logger.Error("Window dimensioning failed; other dimensions kept.", ex); }
                }

                // --- Room dimensioning: interior wall-face strings between
                // the exterior ends ---
                int roomCount = 0;
                // Room strings run between the exterior targets, with interior walls spread across
                // parallel tracks.
                if (ENABLE_ROOMS)
                {
                    try { roomCount = CreateRoomDimensions(doc, dimView, wallIds, t, logger); }
                    catch (Exception ex) { logger.Error("Room dimensioning failed; other dimensions kept.", ex); }
                }

                // --- Hide ONLY this dimensioning pass's helper planes in OTHER views ---
                try { HideToolHelperPlanes(doc, dimView, preExistingPlanes, logger); }
                catch (Exception ex) { logger.Error("Hiding helper reference planes failed", ex); }

                // --- Fit the dimension view's crop box to the dimensions ---
                try { FitCropToDimensions(doc, dimView, plan, logger); }
                catch (Exception ex) { logger.Error("Crop fit to dimensions failed", ex); }

                // --- Place the plan on a new sheet, named after the storey
                // (e.g. "Level 1 Dimensions AI") ---
                string sheetName = CreateSheetWithPlan(doc, dimView, logger);

                // The sheet is created before the commit and outside any local try, so a failure
                // creating it rolls back the dimensions as well.
                transaction.Commit();

                // The log repeats the counts that are also returned to the caller in the
                // DimResult.
                logger.Info($"Auto Dimension complete: {calloutCount} callout(s) cleared, {overallCount} overall + {jogCount} jog + {windowCount} window + {roomCount} room dim(s), view '{dimView.Name}', sheet '{sheetName}'.");
                return new DimResult { RevitResult = Result.Succeeded, Success = true,
                    Callout = calloutCount, Overall = overallCount, Jog = jogCount,
                        Window = windowCount, Room = roomCount, ViewName = dimView.Name, SheetName = sheetName,
                    Summary = $"Cleared {calloutCount} callout marker(s), then created {overallCount} overall, {jogCount} jog, {windowCount} window and {roomCount} room dimension(s) on '{dimView.Name}' and sheet '{sheetName}'." + note
                };
            }
            catch
            {
                // Rollback is attempted only if Start succeeded; the exception is then rethrown
                // unchanged for Execute to report.
                if (transaction.HasStarted())
                {
                    transaction.RollBack();
                }
                throw;
            }
            } // using transaction
        }

        // --- Jogs: outline jog strings (4 faces) ---

        private static Witness FromSide(Side s)
        {
            // A corner witness uses the Side's face reference directly, unless the Side needs a
            // plane because it is inset or was pushed out to a stair edge. In that case
            // CreateJogDimensions makes the plane later. Forced lets the witness win against a
            // nearby break in BuildJogString.
            return new Witness
            {
                Coord = s.Coord,
                FaceRef = s.NeedsPlane ? null : s.FinishRef,
                NeedsPlane = s.NeedsPlane,
                Forced = true // corners are non-negotiable
            };
        }

        /// <summary>
        /// Picks faces on one axis with one outward sign and returns their finish-adjusted level
        /// plus their extent across the axis. For example, axis 'Y' with dir -1 gives the
        /// downward-facing faces that form the bottom profile.
        /// </summary>
        private static List<(double level, double lo, double hi)> FacesAlong(List<JogFace> faces, char axis, int dir)
            => faces.Where(f => f.Axis == axis && f.Dir == dir)
                    .Select(f => (f.Snapped, f.PerpLo, f.PerpHi))
                    .ToList();

        /// <summary>
        /// The right string takes the bottom and top corners whenever depth exists, whether or not
        /// its profile reaches them. The left side instead goes through EndsIfReached.
        /// </summary>
        private static Witness[] JoggedSideCorners(Targets t)
        {
            if (!t.HasDepth) return Array.Empty<Witness>();
            return new[] { FromSide(t.Bottom), FromSide(t.Top) };
        }

        /// <summary>
        /// Builds up to four outline strings in the order bottom, top, right, left. Faces become
        /// profiles, then breaks, then witnesses after openings are removed. All helper planes are
        /// created first, then one Regenerate, then one dimension per surviving string. Returns the
        /// number of strings created.
        /// </summary>
        private static int CreateJogDimensions(Document doc, ViewPlan view,
            ICollection<ElementId> wallIds, Targets t, double jogOffset,
            SnapMode mode, FileLogger logger)
        {
            // Example: breaks [0.3, 12, 40] with lo 0 and hi 40.5. |0.3 - 0| <= 0.75 adds the lo
            // corner, and |40 - 40.5| <= 0.75 adds the hi corner. Without the matching overall
            // pair, or with no breaks, no corner is added.
            IEnumerable<Witness> EndsIfReached(List<double> breaks, double lo, double hi,
                Side loSide, Side hiSide, bool hasOverall)
            {
                if (!hasOverall || breaks.Count == 0) return Array.Empty<Witness>();
                double min = breaks[0], max = breaks[0];
                foreach (double c in breaks) { if (c < min) min = c; if (c > max) max = c; }
                var ends = new List<Witness>();
                if (Math.Abs(min - lo) <= MIN_JOG_FEET) ends.Add(FromSide(loSide));
                if (Math.Abs(max - hi) <= MIN_JOG_FEET) ends.Add(FromSide(hiSide));
                return ends.ToArray();
            }

            // --- All four outer profiles are measured from wall face geometry. ---
            List<JogFace> faces = CollectJogFaces(doc, wallIds, mode);
            // With no faces there are no profiles, so 0 strings is returned without creating any
            // plane.
            if (faces.Count == 0) { logger.Info("Jog dimensioning skipped: no exterior wall faces collected."); return 0; }

            // Bottom faces point toward -Y, top toward +Y, right toward +X and left toward -X.
            // Each side's profile is built from its own facing faces.
            var bottomEdges = FacesAlong(faces, 'Y', -1);
            var topEdges    = FacesAlong(faces, 'Y',  1);
            var rightEdges  = FacesAlong(faces, 'X',  1);
            var leftEdges   = FacesAlong(faces, 'X', -1);
            // wantMax is false for bottom and left because their outer boundary is the smallest
            // coordinate. The 0.0001 ft eps merges edge ends that nearly coincide.
            var bottomProfile = ProfileBreaks(bottomEdges, false, 0.0001, MIN_JOG_STEP_FEET, MIN_JOG_WIDTH_FEET);
            var topProfile    = ProfileBreaks(topEdges,    true,  0.0001, MIN_JOG_STEP_FEET, MIN_JOG_WIDTH_FEET);
            var rightProfile  = ProfileBreaks(rightEdges,  true,  0.0001, MIN_JOG_STEP_FEET, MIN_JOG_WIDTH_FEET);
            var leftProfile   = ProfileBreaks(leftEdges,   false, 0.0001, MIN_JOG_STEP_FEET, MIN_JOG_WIDTH_FEET);

            // --- Drop breaks that fall inside door/window bands. ---
            (List<(double lo, double hi)> bOp, List<(double lo, double hi)> tOp,
             List<(double lo, double hi)> rOp, List<(double lo, double hi)> lOp) = CollectOpenings(doc, wallIds, view, t);
            // Breaks are filtered by band position only. The band lists are not split by which
            // wall hosts the opening.
            bottomProfile = DropInOpenings(bottomProfile, bOp);
            topProfile    = DropInOpenings(topProfile, tOp);
            rightProfile  = DropInOpenings(rightProfile, rOp);
            leftProfile   = DropInOpenings(leftProfile, lOp);
            // Horizontal strings sit jogOffset outside the raw extreme. Their breaks are X
            // positions, so they match faces whose normal is along X, meaning the step faces that
            // run across the side.
            var bottom = BuildJogString(false, t.RawMinY - jogOffset, t.RawMinY, bottomProfile, 'X', faces, EndsIfReached(bottomProfile, t.RawMinX, t.RawMaxX, t.Left, t.Right, t.HasWidth), bottomEdges, false);
            var top    = BuildJogString(false, t.RawMaxY + jogOffset, t.RawMaxY, topProfile,    'X', faces, EndsIfReached(topProfile, t.RawMinX, t.RawMaxX, t.Left, t.Right, t.HasWidth),    topEdges,    true);
            // The right side passes JoggedSideCorners instead of EndsIfReached, unlike the other
            // three sides.
            var right  = BuildJogString(true,  t.RawMaxX + jogOffset, t.RawMaxX, rightProfile,  'Y', faces, JoggedSideCorners(t), rightEdges, true);
            var left   = BuildJogString(true,  t.RawMinX - jogOffset, t.RawMinX, leftProfile,   'Y', faces, EndsIfReached(leftProfile, t.RawMinY, t.RawMaxY, t.Bottom, t.Top, t.HasDepth),     leftEdges,   false);

            // Each side yields its own string when enough witnesses survive,
            // in the order bottom, top, right, left.
            var strings = new List<JogString?> { bottom, top, right, left }
                .Where(s => s is not null).Select(s => s!).ToList();

            // Every side either had too few witnesses or produced no breaks.
            if (strings.Count == 0)
            {
                logger.Info("Jog dimensioning: outer profile has no jogs to dimension.");
                return 0;
            }

            // All helper planes across every string are created in one loop, so the single
            // Regenerate below covers them all before any reference is used.
            var created = new List<ElementId>();
            foreach (var s in strings)
                foreach (var w in s.Items)
                    if (w.NeedsPlane) // jog breaks and stud-plane ends get reference planes
                    {
                        // The plane runs from the dimension line to the witness's Reach. With the
                        // line at Y = -10 and a recessed face at Y = 3, it spans -10 to 3,
                        // crossing the open ground in front of the step.
                        double lo = Math.Min(s.LineCoord, w.Reach), hi = Math.Max(s.LineCoord, w.Reach);
                        // A horizontal string measures X positions, so its witness planes are
                        // vertical lines of constant X. That is why the flag is negated.
                        w.Plane = MakePlane(doc, view, !s.Vertical, w.Coord, lo, hi, t.Z, created);
                    }

            // Regenerate runs only when at least one plane was added.
            if (created.Count > 0) doc.Regenerate();

            int count = 0;
            foreach (var s in strings)
            {
                ReferenceArray refs = new ReferenceArray();
                // A plane-backed witness contributes its plane's reference; the others contribute
                // the face reference captured in FromSide.
                foreach (var w in s.Items) refs.Append(w.NeedsPlane ? w.Plane.GetReference() : w.FaceRef);
                // Items are sorted by Coord, so the first and last witnesses give the ends of the
                // line and its expected total length.
                double lo = s.Items[0].Coord, hi = s.Items[s.Items.Count - 1].Coord;
                Line dLine = s.Vertical
                    ? Line.CreateBound(new XYZ(s.LineCoord, lo, t.Z), new XYZ(s.LineCoord, hi, t.Z))
                    : Line.CreateBound(new XYZ(lo, s.LineCoord, t.Z), new XYZ(hi, s.LineCoord, t.Z));
                // The expected value is the full string length. Any mismatch is only logged, and
                // each non-null dimension still counts as one.
                count += VerifyDimension(doc.Create.NewDimension(view, dLine, refs), hi - lo, s.Vertical ? "jog-depth" : "jog-width", logger);
            }

            logger.Info($"Jog dimensioning: created {count} jog string(s).");
            return count;
        }

        /// <summary>
        /// Opening bands per outward side: windows AND doors hosted in
        /// the envelope walls, expanded by half a jamb each side. An opening whose
        /// plan box is at least as deep as it is wide sits on a vertical side
        /// (right when its centre lies right of the building centre, else left) and
        /// contributes a Y band; otherwise it sits on the top or bottom side and
        /// contributes an X band.
        /// </summary>
        private static (List<(double lo, double hi)> bottom, List<(double lo, double hi)> top,
            List<(double lo, double hi)> right, List<(double lo, double hi)> left)
            CollectOpenings(Document doc, ICollection<ElementId> wallIds, ViewPlan view, Targets t)
        {
            var bottom = new List<(double lo, double hi)>();
            var top = new List<(double lo, double hi)>();
            var right = new List<(double lo, double hi)>();
            var left = new List<(double lo, double hi)>();
            // The building centre decides which of two opposite sides an opening belongs to.
            double cx = 0.5 * (t.RawMinX + t.RawMaxX), cy = 0.5 * (t.RawMinY + t.RawMaxY);

            foreach (ElementId id in wallIds)
            {
                if (!(doc.GetElement(id) is Wall wall)) continue;
                foreach (ElementId insertId in wall.FindInserts(true, false, true, true))
                {
                    if (!(doc.GetElement(insertId) is FamilyInstance fi)) continue;
                    BuiltInCategory cat = fi.Category?.BuiltInCategory ?? BuiltInCategory.INVALID;
                    if (cat != BuiltInCategory.OST_Windows && cat != BuiltInCategory.OST_Doors) continue;
                    // Boxes are taken in the plan view. An opening with no box in that view is
                    // skipped.
                    BoundingBoxXYZ bb = fi.get_BoundingBox(view);
                    if (bb == null) continue;
                    double width = bb.Max.X - bb.Min.X;
                    // Example: a box 3 ft wide in X and 0.5 ft deep in Y is wider than deep, so it
                    // adds an X band to top or bottom. It goes to top when its centre Y is at or
                    // above cy.
                    if (bb.Max.Y - bb.Min.Y >= width)
                        (0.5 * (bb.Min.X + bb.Max.X) >= cx ? right : left)
                            .Add((bb.Min.Y - OPENING_JAMB_FEET, bb.Max.Y + OPENING_JAMB_FEET));
                    else
                        (0.5 * (bb.Min.Y + bb.Max.Y) >= cy ? top : bottom)
                            .Add((bb.Min.X - OPENING_JAMB_FEET, bb.Max.X + OPENING_JAMB_FEET));
                }
            }
            return (bottom, top, right, left);
        }

        /// <summary>Drops any break that falls inside an opening's band: a jog must
        /// be a physical step, not a door or window reveal.</summary>
        private static List<double> DropInOpenings(List<double> breaks, List<(double lo, double hi)> openings)
        {
            // With no bands the input list itself is returned rather than a copy.
            if (openings.Count == 0) return breaks;
            var kept = new List<double>();
            foreach (double c in breaks)
            {
                bool inside = false;
                foreach (var o in openings)
                    if (c > o.lo && c < o.hi) { inside = true; break; }
                if (!inside) kept.Add(c);
            }
            return kept;
        }

        /// <summary>Breaks on an outer profile side: wantMax true for top/right
        /// (outer boundary = highest coordinate), false for bottom/left. eps merges
        /// nearly coincident edge ends. The profile is sampled per sub-interval
        /// between edge ends; a sub-interval without a covering edge is a gap (NaN).
        /// Platforms narrower than minWidth are first smoothed away when both
        /// neighbours agree within minStep, then dissolved into the closest
        /// neighbour until none remain. Breaks fall on level changes of more
        /// than minStep and on the profile's ends.</summary>
        private static List<double> ProfileBreaks(
            List<(double level, double lo, double hi)> edges, bool wantMax,
            double eps, double minStep, double minWidth)
        {
            // Two NaN gaps count as equal. A gap never equals a real level, and two real levels
            // are equal within tol.
            bool Same(double a, double b, double tol)
                => double.IsNaN(a) ? double.IsNaN(b) : !double.IsNaN(b) && Math.Abs(a - b) <= tol;

            var breaks = new List<double>();
            if (edges.Count == 0) return breaks;

            // --- Sub-intervals between consecutive edge-end coordinates ---
            var edgeEnds = new List<double>();
            // Every edge contributes both ends. After sorting, ends within eps of the previous
            // kept end are dropped, which leaves the boundaries of the sub-intervals.
            foreach (var e in edges) { edgeEnds.Add(e.lo); edgeEnds.Add(e.hi); }
            edgeEnds.Sort();
            var sub = new List<double>();
            foreach (double c in edgeEnds)
            {
                if (sub.Count > 0 && c - sub[sub.Count - 1] <= eps) continue;
                sub.Add(c);
            }
            // Fewer than two distinct ends means there is no interval to sample, so an empty list
            // is returned.
            if (sub.Count < 2) return breaks;

            // --- Level per sub-interval: the outermost edge covering its midpoint;
            // no covering edge means a gap. ---
            int n = sub.Count - 1;
            double[] raw = new double[n];
            for (int i = 0; i < n; i++)
            {
                // The midpoint test is strict, so an edge that only touches an interval boundary
                // does not cover that interval.
                double mid = 0.5 * (sub[i] + sub[i + 1]);
                double best = wantMax ? double.NegativeInfinity : double.PositiveInfinity;
                bool any = false;
                foreach (var e in edges)
                    if (e.lo < mid && mid < e.hi)
                    {
                        any = true;
                        // Where edges overlap, the outermost wins. On the bottom (wantMax false),
                        // edges at Y 0 and Y 4 over the same stretch give 0.
                        best = wantMax ? Math.Max(best, e.level) : Math.Min(best, e.level);
                    }
                raw[i] = any ? best : double.NaN;
            }

            // --- Dissolve: platform (maximal equal run) rules ---
            var plats = new List<(double level, int lo, int hi)>(); // exclusive sub indices
            // Picks the narrowest platform under minWidth (gaps are never chosen), gives it its
            // nearer neighbour's level and merges equal neighbours. It returns false when nothing
            // qualifies, which ends the loops below.
            bool DissolveOnce(bool spikesOnly)
            {
                int worst = -1; double worstW = double.MaxValue;
                for (int i = 0; i < plats.Count; i++)
                {
                    if (double.IsNaN(plats[i].level)) continue;
                    double w = sub[plats[i].hi] - sub[plats[i].lo];
                    if (w >= minWidth) continue;
                    bool sandwiched = i > 0 && !double.IsNaN(plats[i - 1].level)
                                   && i < plats.Count - 1 && !double.IsNaN(plats[i + 1].level);
                    // In the spikes-only pass, a narrow platform qualifies only between two real
                    // neighbours that agree. Levels 0, 0.5 (0.4 ft wide) and 0.1 agree within 2.5
                    // inches, so the spike takes level 0.
                    if (spikesOnly && !(sandwiched && Math.Abs(plats[i - 1].level - plats[i + 1].level) <= minStep)) continue;
                    if (w < worstW) { worstW = w; worst = i; }
                }
                if (worst < 0) return false;
                // A missing neighbour or a gap becomes null. If both are null the platform turns
                // into a gap. On an equal distance, the left level is taken.
                double? left = worst > 0 && !double.IsNaN(plats[worst - 1].level) ? plats[worst - 1].level : null;
                double? right = worst < plats.Count - 1 && !double.IsNaN(plats[worst + 1].level) ? plats[worst + 1].level : null;
                // Take the closest neighbour's level.
                double chosen = left == null && right == null ? double.NaN
                              : left == null ? right.Value
                              : right == null ? left.Value
                              : Math.Abs(plats[worst].level - left.Value) <= Math.Abs(plats[worst].level - right.Value) ? left.Value : right.Value;
                // Example: a 0.3 ft platform at 2.0 between neighbours at 0.0 and 1.8 takes 1.8,
                // because |2.0 - 1.8| is smaller than |2.0 - 0.0|.
                plats[worst] = (chosen, plats[worst].lo, plats[worst].hi);
                // The chosen level equals one neighbour exactly, so at least that pair merges here
                // and the platform count shrinks.
                var merged = new List<(double level, int lo, int hi)>();
                foreach (var p in plats) // equal-level adjacent platforms merge
                    if (merged.Count > 0 && Same(merged[merged.Count - 1].level, p.level, minStep))
                        merged[merged.Count - 1] = (merged[merged.Count - 1].level, merged[merged.Count - 1].lo, p.hi);
                    else merged.Add(p);
                plats = merged;
                return true;
            }

            // Build platforms from raw runs
            for (int i = 0; i < n; i++)
            {
                // Consecutive raw levels within minStep extend the current run, which keeps the
                // level of its first interval.
                if (plats.Count > 0 && Same(plats[plats.Count - 1].level, raw[i], minStep))
                    plats[plats.Count - 1] = (plats[plats.Count - 1].level,
                                              plats[plats.Count - 1].lo, i + 1);
                else plats.Add((raw[i], i, i + 1));
            }
            // Spike smoothing runs to completion first, so a spike between agreeing neighbours
            // disappears before the general pass can attach it to either side.
            do { } while (DissolveOnce(spikesOnly: true));   // narrow spikes between agreeing neighbours
            do { } while (DissolveOnce(spikesOnly: false));  // any remaining narrow platform

            // --- Breaks where level changes (value vs NaN counts as a change) ---
            if (!double.IsNaN(plats[0].level)) breaks.Add(sub[plats[0].lo]);
            // Entering or leaving a gap counts as a change, as does a step between real levels
            // larger than minStep.
            for (int i = 1; i < plats.Count; i++)
            {
                bool pn = double.IsNaN(plats[i - 1].level), cn = double.IsNaN(plats[i].level);
                if (pn != cn || (!pn && !cn && Math.Abs(plats[i].level - plats[i - 1].level) > minStep))
                    breaks.Add(sub[plats[i].lo]);
            }
            // The far end is a break only when the last platform is a real level and not a gap.
            if (!double.IsNaN(plats[plats.Count - 1].level))
                breaks.Add(sub[plats[plats.Count - 1].hi]);

            // Example: bottom edges (level 0 over X 0 to 10) and (level 4 over X 10 to 20) give
            // sub [0, 10, 20] and raw [0, 4]. Neither platform is narrow, so the breaks are [0,
            // 10, 20].
            return breaks;
        }

        /// <summary>Outermost edge level at position p along the side, or NaN when
        /// no edge covers it.</summary>
        private static double SkylineAt(List<(double level, double lo, double hi)> edges, double p, bool wantMax)
        {
            // Unlike the midpoint test in ProfileBreaks, the coverage test here is inclusive with
            // a 1e-6 ft tolerance, so an edge that ends exactly at p still counts.
            double best = wantMax ? double.NegativeInfinity : double.PositiveInfinity;
            bool any = false;
            foreach (var e in edges)
            {
                if (e.lo - 1e-6 <= p && p <= e.hi + 1e-6)
                {
                    any = true;
                    best = wantMax ? Math.Max(best, e.level) : Math.Min(best, e.level);
                }
            }
            return any ? best : double.NaN;
        }

        /// <summary>The recessed (inner) of the two profile levels either side of a break.</summary>
        private static double RecessedEdge(List<(double level, double lo, double hi)> edges, double atPos, bool wantMax)
        {
            // Samples 0.05 ft on either side of the break. On the bottom side (wantMax false) with
            // levels 0 and 4, the larger value 4 is the recessed face. If one side is a gap, the
            // other side's level is returned.
            double before = SkylineAt(edges, atPos - 0.05, wantMax);
            double after = SkylineAt(edges, atPos + 0.05, wantMax);
            if (double.IsNaN(before)) return after;
            if (double.IsNaN(after)) return before;
            return wantMax ? Math.Min(before, after) : Math.Max(before, after);
        }

        /// <summary>
        /// Turns a side's breaks into witnesses at their matched faces, adds the forced corner
        /// witnesses, sorts them by position and merges near neighbours. It returns null when fewer
        /// than MIN_JOG_WITNESSES remain.
        /// </summary>
        private static JogString BuildJogString(bool vertical, double lineCoord, double sideCoord,
            List<double> rawBreaks, char axis, List<JogFace> faces, IEnumerable<Witness> forced,
            List<(double level, double lo, double hi)> sideEdges, bool wantMax)
        {
            var items = new List<Witness>();
            foreach (double b in rawBreaks)
            {
                // A break with no wall face within 2 inches on the perpendicular axis is dropped.
                JogFace face = MatchFace(faces, axis, b, sideCoord);
                if (face == null) continue;
                double reach = RecessedEdge(sideEdges, b, wantMax);
                // If the profile is a gap on both sides of the break, the plane reaches only to
                // the side's raw extreme.
                if (double.IsNaN(reach)) reach = sideCoord;
                // Break witnesses sit at the matched face's finish-adjusted coordinate. Each one
                // needs a plane, because Snapped may differ from any face.
                items.Add(new Witness { Coord = face.Snapped, FaceRef = null, NeedsPlane = true, Reach = reach });
            }
            foreach (Witness w in forced)
            {
                // Corner witnesses get their Reach here, overwriting any earlier value.
                w.Reach = sideCoord;
                items.Add(w);
            }
            // Sorting is needed because breaks and corners arrive as two separate lists.
            items.Sort((a, b) => a.Coord.CompareTo(b.Coord));

            var kept = new List<Witness>();
            foreach (Witness w in items)
            {
                // Each witness is compared only with the last one kept. For 0 (break), 0.6 (break)
                // and 1.2 (break), 0.6 is dropped and 1.2 is kept, since it is 1.2 from 0. A
                // forced witness replaces a non-forced one within 0.75 ft.
                if (kept.Count > 0 && Math.Abs(w.Coord - kept[kept.Count - 1].Coord) <= MIN_JOG_FEET)
                {
                    if (w.Forced && !kept[kept.Count - 1].Forced) kept[kept.Count - 1] = w;
                }
                else kept.Add(w);
            }
            if (kept.Count < MIN_JOG_WITNESSES) return null;
            return new JogString { Vertical = vertical, LineCoord = lineCoord, Items = kept };
        }

        /// <summary>The face on the given axis at the break coordinate that lies
        /// closest to the profile side; ties go to the larger face.</summary>
        private static JogFace MatchFace(List<JogFace> faces, char axis, double raw, double sideCoord)
        {
            JogFace best = null;
            double bestDist = double.MaxValue;
            foreach (JogFace f in faces)
            {
                // Only faces on the requested axis whose centre lies within 2 inches of the break
                // are candidates.
                if (f.Axis != axis || Math.Abs(f.Raw - raw) > FACE_MATCH_FEET) continue;
                // The distance is the gap between the face's perpendicular extent and the side
                // line, and zero when the extent spans it. A face over Y 3 to 8 with sideCoord 0
                // is 3 ft away.
                double dist = f.PerpLo > sideCoord ? f.PerpLo - sideCoord
                            : f.PerpHi < sideCoord ? sideCoord - f.PerpHi
                            : 0.0;
                // A clearly closer face wins. Within 1e-6 ft, the larger face area wins.
                if (best == null || dist < bestDist - 1e-6 || (dist <= bestDist + 1e-6 && f.Area > best.Area))
                {
                    best = f;
                    bestDist = dist;
                }
            }
            return best;
        }

        private static List<JogFace> CollectJogFaces(Document doc, ICollection<ElementId> wallIds, SnapMode mode)
        {
            var faces = new List<JogFace>();
            // Fine detail with computed references ensures each planar face carries the Reference
            // that ProfileBreaks and MatchFace consumers later need.
            Options opts = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
            foreach (ElementId id in wallIds)
            {
                if (!(doc.GetElement(id) is Wall wall)) continue;
                // The inset applies only in Stud mode to walls thinner than 0.75 ft. It equals the
                // wall type's exterior layer thickness.
                double finish = mode == SnapMode.Finish || wall.Width >= THICK_TOTAL_FEET ? 0.0 : ExteriorFinishThickness(wall);
                GeometryElement geom;
                // A wall whose geometry cannot be read contributes no faces but does not stop the
                // others.
                try { geom = wall.get_Geometry(opts); }
                catch { continue; }

                foreach (GeometryObject obj in geom)
                {
                    if (!(obj is Solid solid) || solid.Faces.Size == 0) continue;
                    foreach (Face face in solid.Faces)
                    {
                        if (!(face is PlanarFace pf) || pf.Reference == null) continue;
                        XYZ n = pf.FaceNormal;
                        // Faces with |n.Z| above 0.01 are tops or bottoms and are skipped.
                        if (Math.Abs(n.Z) > 1.0 - NORMAL_TOLERANCE) continue;
                        char axis;
                        double sign;
                        // Faces that point along neither X nor Y within tolerance belong to angled
                        // walls and are left out of the profiles.
                        if (Math.Abs(n.X) > NORMAL_TOLERANCE) { axis = 'X'; sign = n.X; }
                        else if (Math.Abs(n.Y) > NORMAL_TOLERANCE) { axis = 'Y'; sign = n.Y; }
                        else continue;

                        BoundingBoxUV uv = pf.GetBoundingBox();
                        // The face centre comes from the middle of its UV box. Its axis coordinate
                        // becomes Raw.
                        XYZ centre = pf.Evaluate((uv.Min + uv.Max) * 0.5);
                        double raw = axis == 'X' ? centre.X : centre.Y;
                        // Snapped moves inward against the normal. A face pointing toward -X at X
                        // = 10.0 with a 0.1 ft finish gives 10.0 - (-1) * 0.1 = 10.1.
                        double snapped = raw - Math.Sign(sign) * finish;
                        double perpLo = double.MaxValue, perpHi = double.MinValue;
                        // All four UV box corners are evaluated, so the perpendicular span is
                        // correct whichever way U and V lie on the face.
                        foreach (UV c in new[] { uv.Min, uv.Max, new UV(uv.Min.U, uv.Max.V), new UV(uv.Max.U, uv.Min.V) })
                        {
                            XYZ p = pf.Evaluate(c);
                            double perp = axis == 'X' ? p.Y : p.X;
                            perpLo = Math.Min(perpLo, perp);
                            perpHi = Math.Max(perpHi, perp);
                        }
                        faces.Add(new JogFace
                        {
                            Axis = axis, Dir = Math.Sign(sign), Raw = raw, Snapped = snapped,
                            Ref = pf.Reference, NeedsPlane = finish > 1e-6, Area = pf.Area,
                            PerpLo = perpLo, PerpHi = perpHi
                        });
                    }
                }
            }
            return faces;
        }

        /// <summary>
        /// Returns null when the side's face was not found. It returns the face reference when no
        /// inset applies. Otherwise it makes a plane, and the caller must Regenerate before using
        /// its reference.
        /// </summary>
        private static Reference ResolveEnd(Document doc, ViewPlan view, Side side, bool vertical,
            double spanLo, double spanHi, double z, List<ElementId> created)
        {
            if (!side.Found) return null;
            if (!side.NeedsPlane) return side.FinishRef;
            return MakePlane(doc, view, vertical, side.Coord, spanLo, spanHi, z, created).GetReference();
        }

        private static int ClearReferenceMarkers(Document doc, View view, FileLogger logger)
        {
            var filter = new ElementMulticategoryFilter(CALLOUT_CLEANUP_CATEGORIES);
            // Only instances visible in this view that can be hidden in it are collected. Element
            // types are excluded.
            List<ElementId> ids = new FilteredElementCollector(doc, view.Id)
                .WherePasses(filter)
                .WhereElementIsNotElementType()
                .Where(e => e.CanBeHidden(view))
                .Select(e => e.Id)
                .ToList();
            if (ids.Count == 0)
            {
                logger.Info("Callout cleanup: no reference markers or callout notes to hide in '" + view.Name + "'.");
                return 0;
            }
            // Hiding is per view, so the markers remain in the source plan and in every other
            // view.
            view.HideElements(ids);
            logger.Info($"Callout cleanup: hid {ids.Count} reference marker(s)/callout note(s) in '{view.Name}'.");
            return ids.Count;
        }

        private static int VerifyDimension(Dimension dim, double expected, string label, FileLogger logger)
        {
            if (dim == null)
            {
                logger.Error(label + " dimension came back null");
                return 0;
            }
            // Dimension.Value is null for a string with several segments, so only single-segment
            // dimensions are checked against the expected length.
            if (dim.Value is double value)
            {
                // A difference above 0.5 ft is logged as an error. The dimension still counts as
                // created.
                if (Math.Abs(value - expected) > 0.5)
                    logger.Error($"{label} dimension value {value:F2} ft differs from expected span {expected:F2} ft");
                else
                    logger.Info($"{label} dimension = {value:F2} ft");
            }
            return 1;
        }

        /// <summary>
        /// Gathers a plan-space box from the source crop's corners (when the source was cropped),
        /// every dimension and wall in the view, and attached model elements. It pads the box by 2
        /// ft and sets it as the view's crop in the crop's own frame.
        /// </summary>
        private static void FitCropToDimensions(Document doc, ViewPlan view, ViewPlan sourceView, FileLogger logger)
        {
            double mnx = double.PositiveInfinity, mxx = double.NegativeInfinity;
            double mny = double.PositiveInfinity, mxy = double.NegativeInfinity;
            void Grow(BoundingBoxXYZ bb)
            {
                if (bb == null) return;
                if (bb.Min.X < mnx) mnx = bb.Min.X;
                if (bb.Max.X > mxx) mxx = bb.Max.X;
                if (bb.Min.Y < mny) mny = bb.Min.Y;
                if (bb.Max.Y > mxy) mxy = bb.Max.Y;
            }

            int dimCount = 0;
            // The source plan's crop is read because the duplicate's crop was switched off before
            // dimensioning.
            bool sourceCropped = sourceView.CropBoxActive;
            if (sourceCropped)
            {
                BoundingBoxXYZ src = sourceView.CropBox;
                Transform tr = src.Transform;
                // The four bottom corners of the crop box are mapped into model coordinates
                // through its transform.
                foreach (XYZ c in new[]
                {
                    new XYZ(src.Min.X, src.Min.Y, src.Min.Z), new XYZ(src.Max.X, src.Min.Y, src.Min.Z),
                    new XYZ(src.Max.X, src.Max.Y, src.Min.Z), new XYZ(src.Min.X, src.Max.Y, src.Min.Z),
                })
                {
                    XYZ p = tr.OfPoint(c);
                    if (p.X < mnx) mnx = p.X;
                    if (p.X > mxx) mxx = p.X;
                    if (p.Y < mny) mny = p.Y;
                    if (p.Y > mxy) mxy = p.Y;
                }
            }

            // These are all dimensions in the duplicate, including any copied from the source plan
            // with its detailing.
            foreach (Element dim in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Dimension)))
            {
                Grow(dim.get_BoundingBox(view));
                dimCount++;
            }

            double wMinX = double.PositiveInfinity, wMaxX = double.NegativeInfinity;
            double wMinY = double.PositiveInfinity, wMaxY = double.NegativeInfinity;
            // Walls are visible across the whole view here, because the crop is off.
            foreach (Element wall in new FilteredElementCollector(doc, view.Id)
                         .OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType())
            {
                BoundingBoxXYZ bb = wall.get_BoundingBox(view);
                if (bb == null) continue;
                Grow(bb);
                if (bb.Min.X < wMinX) wMinX = bb.Min.X;
                if (bb.Max.X > wMaxX) wMaxX = bb.Max.X;
                if (bb.Min.Y < wMinY) wMinY = bb.Min.Y;
                if (bb.Max.Y > wMaxY) wMaxY = bb.Max.Y;
            }

            // Model elements touching the walls (within a buffer, and no further out
            // than the building's own span) are kept inside the crop.
            int attached = 0;
            // Attachment is tested only when at least one wall box was found.
            if (!double.IsInfinity(wMinX))
            {
                double spanX = wMaxX - wMinX;
                double spanY = wMaxY - wMinY;
                foreach (Element el in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
                {
                    Category cat = el.Category;
                    if (cat == null || cat.CategoryType != CategoryType.Model || CROP_EXCLUDED_CATEGORIES.Contains(cat.BuiltInCategory))
                        continue;
                    BoundingBoxXYZ bb = el.get_BoundingBox(view);
                    if (bb == null) continue;
                    if (bb.Max.X < wMinX - CROP_ATTACH_BUFFER_FEET || bb.Min.X > wMaxX + CROP_ATTACH_BUFFER_FEET ||
                        bb.Max.Y < wMinY - CROP_ATTACH_BUFFER_FEET || bb.Min.Y > wMaxY + CROP_ATTACH_BUFFER_FEET)
                        continue;
                    // Elements that reach farther past the walls than the building's own span are
                    // skipped. With a 40 ft wide building, something extending 50 ft left of the
                    // walls is left out.
                    if (wMinX - bb.Min.X > spanX || bb.Max.X - wMaxX > spanX ||
                        wMinY - bb.Min.Y > spanY || bb.Max.Y - wMaxY > spanY)
                        continue;
                    Grow(bb);
                    attached++;
                }
            }

            // With nothing measured, or with no dimensions and an uncropped source, the crop stays
            // off.
            if (double.IsInfinity(mnx) || (dimCount == 0 && !sourceCropped)) return;

            BoundingBoxXYZ crop = view.CropBox;
            Transform cropTr = crop.Transform;
            Transform inverse = cropTr.Inverse;
            // The padded box is mapped into the crop's frame. Min and max are re-sorted because
            // the transform can reverse an axis. The existing crop keeps its Z range.
            XYZ lo = inverse.OfPoint(new XYZ(mnx - 2.0, mny - 2.0, 0.0));
            XYZ hi = inverse.OfPoint(new XYZ(mxx + 2.0, mxy + 2.0, 0.0));
            BoundingBoxXYZ fit = new BoundingBoxXYZ { Transform = cropTr };
            fit.Min = new XYZ(Math.Min(lo.X, hi.X), Math.Min(lo.Y, hi.Y), crop.Min.Z);
            fit.Max = new XYZ(Math.Max(lo.X, hi.X), Math.Max(lo.Y, hi.Y), crop.Max.Z);
            view.CropBoxActive = true;
            view.CropBox = fit;
            // The crop takes effect, but its boundary is not drawn.
            view.CropBoxVisible = false;
            logger.Info($"Crop fit to {dimCount} dimension(s) + {attached} building element(s): X[{mnx:F1},{mxx:F1}] Y[{mny:F1},{mxy:F1}]");
        }

        private static string UniqueViewName(Document doc, string desired)
        {
            var names = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);
            // Names are compared without regard to case. Candidates run from "(2)" to "(999)", and
            // the desired name is returned if all of those are taken.
            if (!names.Contains(desired)) return desired;
            for (int i = 2; i < 1000; i++)
            {
                string candidate = $"{desired} ({i})";
                if (!names.Contains(candidate)) return candidate;
            }
            return desired;
        }

        private static string CreateSheetWithPlan(Document doc, ViewPlan view, FileLogger logger)
        {
            // The first loaded title block type is used. When none exists, the sheet is created
            // with InvalidElementId and no title block.
            ElementId titleBlockId = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .FirstElementId();
            if (titleBlockId == ElementId.InvalidElementId)
                logger.Info("No title block type loaded; creating sheet without one.");

            ViewSheet sheet = ViewSheet.Create(doc, titleBlockId);
            // The sheet takes the name of the view's level when the view has one, and otherwise
            // the view's name.
            string name = (view.GenLevel?.Name ?? view.Name) + " Dimensions AI";
            try { sheet.Name = name; }
            catch (Exception ex) { logger.Error("Could not set sheet name to '" + name + "'", ex); }

            if (Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
            {
                XYZ centre = SheetCenter(doc, sheet, titleBlockId);
                Viewport.Create(doc, sheet.Id, view.Id, centre);
                logger.Info($"Placed view '{view.Name}' on sheet '{sheet.Name}'.");
            }
            else
            {
                // This dialog appears during the open transaction, before the final summary.
                TaskDialog.Show("Auto Dimension", "Sheet '" + sheet.Name + "' was created, but the floor plan could not be placed on it.");
                logger.Info($"View '{view.Name}' could not be added to sheet '{sheet.Name}'.");
            }
            // The sheet's actual name is returned, which may differ from the requested one if
            // renaming failed.
            return sheet.Name;
        }

        private static XYZ SheetCenter(Document doc, ViewSheet sheet, ElementId titleBlockId)
        {
            if (titleBlockId != ElementId.InvalidElementId)
            {
                // The centre of the title block instance's box on the new sheet is used.
                BoundingBoxXYZ bb = new FilteredElementCollector(doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType()
                    .FirstElement()?.get_BoundingBox(sheet);
                if (bb != null)
                    return new XYZ((bb.Min.X + bb.Max.X) / 2.0, (bb.Min.Y + bb.Max.Y) / 2.0, 0.0);
            }
            // A fixed fallback point in sheet coordinates, used when there is no title block or it
            // has no box.
            return new XYZ(1.4, 1.0, 0.0);
        }

        private static int CreateOverallDimensions(Document doc, ViewPlan view, Targets t, double offset, FileLogger logger)
        {
            var created = new List<ElementId>();
            // A suppressed pair is skipped quietly here. The reason was already logged and added
            // to the summary.
            bool doWidth = t.HasWidth && !t.SuppressWidth;
            bool doDepth = t.HasDepth && !t.SuppressDepth;
            ReferencePlane leftPlane = null, rightPlane = null, bottomPlane = null, topPlane = null;

            if (doWidth)
            {
                // Planes for inset sides run the full raw extent of the other axis, so they cross
                // the dimension line.
                if (t.Left.NeedsPlane) leftPlane = MakePlane(doc, view, true, t.Left.Coord, t.RawMinY, t.RawMaxY, t.Z, created);
                if (t.Right.NeedsPlane) rightPlane = MakePlane(doc, view, true, t.Right.Coord, t.RawMinY, t.RawMaxY, t.Z, created);
            }
            if (doDepth)
            {
                if (t.Bottom.NeedsPlane) bottomPlane = MakePlane(doc, view, false, t.Bottom.Coord, t.RawMinX, t.RawMaxX, t.Z, created);
                if (t.Top.NeedsPlane) topPlane = MakePlane(doc, view, false, t.Top.Coord, t.RawMinX, t.RawMaxX, t.Z, created);
            }
            // Regenerating before GetReference is called makes the new planes usable as dimension
            // references.
            if (created.Count > 0) doc.Regenerate();

            int count = 0;
            if (doWidth)
            {
                ReferenceArray refs = new ReferenceArray();
                // The plane reference is used when one was made; otherwise the face reference from
                // FindOuterTargets is used.
                refs.Append(leftPlane?.GetReference() ?? t.Left.FinishRef);
                refs.Append(rightPlane?.GetReference() ?? t.Right.FinishRef);
                // The width string sits offset below the raw bottom and runs between the side
                // coordinates, not the raw extremes.
                double y = t.RawMinY - offset;
                Line line = Line.CreateBound(new XYZ(t.Left.Coord, y, t.Z), new XYZ(t.Right.Coord, y, t.Z));
                count += VerifyDimension(doc.Create.NewDimension(view, line, refs), t.Width, "width", logger);
            }
            else if (!t.HasWidth)
            {
                logger.Info("Missing left/right; skipping width dimension.");
            }

            if (doDepth)
            {
                ReferenceArray refs = new ReferenceArray();
                refs.Append(bottomPlane?.GetReference() ?? t.Bottom.FinishRef);
                refs.Append(topPlane?.GetReference() ?? t.Top.FinishRef);
                // The depth string sits offset right of the raw right extreme.
                double x = t.RawMaxX + offset;
                Line line = Line.CreateBound(new XYZ(x, t.Bottom.Coord, t.Z), new XYZ(x, t.Top.Coord, t.Z));
                count += VerifyDimension(doc.Create.NewDimension(view, line, refs), t.Depth, "depth", logger);
            }
            else if (!t.HasDepth)
            {
                logger.Info("Missing bottom/top; skipping depth dimension.");
            }
            return count;
        }

        private static ReferencePlane MakePlane(Document doc, ViewPlan view, bool vertical, double coord,
            double spanLo, double spanHi, double z, List<ElementId> created)
        {
            XYZ start, end;
            if (vertical)
            {
                start = new XYZ(coord, spanLo, z);
                end = new XYZ(coord, spanHi, z);
            }
            else
            {
                start = new XYZ(spanLo, coord, z);
                end = new XYZ(spanHi, coord, z);
            }
            // The plane passes through the line from start to end and extends along Z, so in plan
            // it shows as that line. Its id is recorded so callers know whether to Regenerate.
            ReferencePlane plane = doc.Create.NewReferencePlane(start, end, new XYZ(0, 0, 1), view);
            created.Add(plane.Id);
            return plane;
        }

        /// <summary>
        /// Helper planes are those created since the snapshot, plus every reference plane used by
        /// dimensions in any non-template view whose name contains "Dimensions AI", including views
        /// from earlier runs. These planes are drawn solid and dark in the AI views and hidden in
        /// every other graphical view.
        /// </summary>
        private static void HideToolHelperPlanes(Document doc, ViewPlan thisRunView,
            HashSet<ElementId> preExistingPlanes, FileLogger logger)
        {
            // OST_CLines is the built-in category that reference planes belong to.
            ElementId refPlaneCategory = new ElementId(BuiltInCategory.OST_CLines);
            var toolPlanes = new HashSet<ElementId>();
            foreach (ElementId id in new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).ToElementIds())
                if (!preExistingPlanes.Contains(id)) toolPlanes.Add(id);

            List<View> aiViews = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.Name.Contains("Dimensions AI"))
                .ToList();
            // The current view is added even if its rename failed and it lacks the marker text.
            if (aiViews.All(v => v.Id != thisRunView.Id)) aiViews.Add(thisRunView);

            var aiViewIds = new HashSet<ElementId>();
            foreach (View aiView in aiViews)
            {
                aiViewIds.Add(aiView.Id);
                foreach (Dimension dim in new FilteredElementCollector(doc, aiView.Id).OfClass(typeof(Dimension)).Cast<Dimension>())
                {
                    ReferenceArray refs = dim.References;
                    if (refs == null) continue;
                    foreach (Reference r in refs)
                        if (doc.GetElement(r.ElementId) is ReferencePlane)
                            toolPlanes.Add(r.ElementId);
                }
            }
            if (toolPlanes.Count == 0) return;

            var ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(JOG_LINE_COLOR);
            ogs.SetProjectionLinePatternId(LinePatternElement.GetSolidPatternId());
            foreach (View aiView in aiViews)
            {
                try
                {
                    // The category is shown again so the overridden planes stay visible in the AI
                    // views.
                    if (aiView.GetCategoryHidden(refPlaneCategory))
                        aiView.SetCategoryHidden(refPlaneCategory, false);
                }
                catch (Exception ex)
                {
                    logger.Info("Could not re-show Reference Planes category in '" + aiView.Name + "': " + ex.Message);
                }
                foreach (ElementId planeId in toolPlanes)
                {
                    // Failures for individual planes are ignored, so one bad plane does not stop
                    // the rest.
                    try { aiView.SetElementOverrides(planeId, ogs); }
                    catch { }
                }
            }

            int hiddenIn = 0;
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                // Sheets, schedules, templates and the AI views are left alone.
                if (aiViewIds.Contains(v.Id) || v.IsTemplate || v is ViewSheet || v is ViewSchedule) continue;
                // Only planes that still exist and can be hidden in this view are passed to
                // HideElements.
                List<ElementId> hide = toolPlanes.Where(pid =>
                {
                    Element plane = doc.GetElement(pid);
                    return plane != null && plane.CanBeHidden(v);
                }).ToList();
                if (hide.Count == 0) continue;
                try
                {
                    v.HideElements(hide);
                    hiddenIn++;
                }
                catch (Exception ex)
                {
                    logger.Info("Could not hide helper planes in view '" + v.Name + "': " + ex.Message);
                }
            }
            logger.Info($"Helper reference planes: {toolPlanes.Count} tool plane(s) overridden solid+dark across {aiViews.Count} AI view(s) + element-hidden in {hiddenIn} other view(s).");
        }

        /// <summary>
        /// Width strings need both left and right targets, and height strings need both bottom and
        /// top. Interior walls are split into tracks, end references are resolved (creating planes
        /// when needed), and one string is drawn per track.
        /// </summary>
        private static int CreateRoomDimensions(Document doc, ViewPlan view, ICollection<ElementId> wallIds,
            Targets t, FileLogger logger)
        {
            double z = t.Z;
            int count = 0;
            if (t.Left.Found && t.Right.Found)
            {
                var tracks = PartitionTracks(CollectInteriorFaceWalls(doc, wallIds, true));
                var created = new List<ElementId>();
                Reference lo = ResolveEnd(doc, view, t.Left, true, t.RawMinY, t.RawMaxY, z, created);
                Reference hi = ResolveEnd(doc, view, t.Right, true, t.RawMinY, t.RawMaxY, z, created);
                // End planes must be regenerated before DrawInteriorTracks adds their references
                // to a dimension.
                if (created.Count > 0) doc.Regenerate();
                count += DrawInteriorTracks(doc, view, tracks, lo, hi, t.Left.Coord, t.Right.Coord, false,
                    t.RawMinY, t.RawMaxY, z, "room-width", logger);
            }
            else
            {
                logger.Info("Room width strings skipped: missing left/right exterior target.");
            }

            if (t.Bottom.Found && t.Top.Found)
            {
                var tracks = PartitionTracks(CollectInteriorFaceWalls(doc, wallIds, false));
                var created = new List<ElementId>();
                Reference lo = ResolveEnd(doc, view, t.Bottom, false, t.RawMinX, t.RawMaxX, z, created);
                Reference hi = ResolveEnd(doc, view, t.Top, false, t.RawMinX, t.RawMaxX, z, created);
                if (created.Count > 0) doc.Regenerate();
                count += DrawInteriorTracks(doc, view, tracks, lo, hi, t.Bottom.Coord, t.Top.Coord, true,
                    t.RawMinX, t.RawMaxX, z, "room-height", logger);
            }
            else
            {
                logger.Info("Room height strings skipped: missing bottom/top exterior target.");
            }

            logger.Info($"Room dimensioning (v2): created {count} interior string(s).");
            return count;
        }

        private static List<(double coord, Reference faceRef)> CollectInteriorFaceWalls(Document doc,
            ICollection<ElementId> wallIds, bool vertical)
        {
            var result = new List<(double coord, Reference faceRef)>();
            char axis = vertical ? 'X' : 'Y';
            foreach (ElementId id in wallIds)
            {
                if (!(doc.GetElement(id) is Wall wall)) continue;
                if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line line)) continue;
                XYZ dir = line.Direction;
                // A wall runs along Y when its direction's Y component is above 0.99, within about
                // 8 degrees of the axis.
                bool runsAlongY = Math.Abs(dir.Y) > NORMAL_TOLERANCE;
                bool runsAlongX = Math.Abs(dir.X) > NORMAL_TOLERANCE;
                if (vertical ? !runsAlongY : !runsAlongX) continue;
                // Walls classed as exterior by function or type-name keyword are left out, so only
                // interior partitions get room witnesses.
                if (IsExteriorWall(wall)) continue;
                // The target coordinate is the location line's start point shifted by half the
                // wall width toward the positive axis. RoomBoundaryFaceRef then looks for a face
                // within 2 inches of it.
                double coord = (vertical ? line.GetEndPoint(0).X : line.GetEndPoint(0).Y) + wall.Width / 2.0;
                Reference faceRef = RoomBoundaryFaceRef(wall, axis, coord);
                if (faceRef != null) result.Add((coord, faceRef));
            }
            return result;
        }

        /// <summary>Splits walls into tracks so no track holds two walls closer than a foot.</summary>
        private static List<List<(double coord, Reference faceRef)>> PartitionTracks(
            List<(double coord, Reference faceRef)> walls)
        {
            // Greedy first fit over the walls sorted by coordinate. For coordinates 0, 0.5 and 3,
            // track 0 takes 0, 0.5 opens track 1, and 3 goes back into track 0.
            var tracks = new List<List<(double coord, Reference faceRef)>>();
            foreach (var w in walls.OrderBy(x => x.coord))
            {
                int target = -1;
                for (int i = 0; i < tracks.Count; i++)
                {
                    if (!tracks[i].Any(u => Math.Abs(u.coord - w.coord) < MIN_ROOM_SPAN_FEET))
                    {
                        target = i;
                        break;
                    }
                }
                if (target < 0)
                {
                    tracks.Add(new List<(double coord, Reference faceRef)>());
                    target = tracks.Count - 1;
                }
                tracks[target].Add(w);
            }
            return tracks;
        }

        private static int DrawInteriorTracks(Document doc, ViewPlan view,
            List<List<(double coord, Reference faceRef)>> tracks, Reference loEnd, Reference hiEnd,
            double loCoord, double hiCoord, bool vertical, double spanLo, double spanHi, double z,
            string label, FileLogger logger)
        {
            // Without both exterior end references no string is drawn.
            if (loEnd == null || hiEnd == null)
            {
                logger.Info(label + ": no exterior end reference; skipped.");
                return 0;
            }
            int count = 0;
            for (int i = 0; i < tracks.Count; i++)
            {
                ReferenceArray refs = new ReferenceArray();
                refs.Append(loEnd);
                foreach (var w in tracks[i].OrderBy(x => x.coord)) refs.Append(w.faceRef);
                refs.Append(hiEnd);
                if (refs.Size < 2) continue;

                // Tracks are spread evenly across the span. With two tracks over 0 to 30, the
                // strings sit at 10 and 20.
                double pos = spanLo + (spanHi - spanLo) * (i + 1.0) / (tracks.Count + 1.0);
                Line line = vertical
                    ? Line.CreateBound(new XYZ(pos, loCoord, z), new XYZ(pos, hiCoord, z))
                    : Line.CreateBound(new XYZ(loCoord, pos, z), new XYZ(hiCoord, pos, z));
                try
                {
                    // The expected length is the full distance between the exterior ends, whatever
                    // the number of intermediate walls.
                    count += VerifyDimension(doc.Create.NewDimension(view, line, refs),
                        Math.Abs(hiCoord - loCoord), $"{label}-track{i}", logger);
                }
                catch (Exception ex)
                {
                    logger.Error($"{label}-track{i}: NewDimension failed", ex);
                }
            }
            return count;
        }

        private static Reference RoomBoundaryFaceRef(Wall w, char axis, double coord)
        {
            Options opts = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
            GeometryElement geom;
            try { geom = w.get_Geometry(opts); }
            catch { return null; }

            Reference best = null;
            // The search starts at the 2 inch match limit, so a face farther away than that is
            // never returned.
            double bestDist = FACE_MATCH_FEET;
            foreach (GeometryObject obj in geom)
            {
                if (!(obj is Solid solid)) continue;
                foreach (Face face in solid.Faces)
                {
                    if (!(face is PlanarFace pf) || pf.Reference == null) continue;
                    XYZ n = pf.FaceNormal;
                    if (axis == 'X' && Math.Abs(n.X) < NORMAL_TOLERANCE) continue;
                    if (axis == 'Y' && Math.Abs(n.Y) < NORMAL_TOLERANCE) continue;
                    BoundingBoxUV uv = pf.GetBoundingBox();
                    XYZ centre = pf.Evaluate((uv.Min + uv.Max) * 0.5);
                    double dist = Math.Abs((axis == 'X' ? centre.X : centre.Y) - coord);
                    // The test is strict, so among equally close faces the first one found wins.
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = pf.Reference;
                    }
                }
            }
            return best;
        }

        /// <summary>Unions every wall's footprint (its straight location line
        /// inflated by half its width plus a quarter inch, also at both ends) into
        /// one solid and returns the vertices of the largest loop on its top face.
        /// Failed unions are retried up to three times; returns null if no solid
        /// could be built.</summary>
        private static List<XYZ> BuildOuterLoop(Document doc, ICollection<ElementId> wallIds, FileLogger logger)
        {
            // Example: a wall from (0,0) to (10,0) that is 0.5 ft wide gives half = 0.25 + 0.0208.
            // Its rectangle spans X -0.27 to 10.27 and Y -0.27 to 0.27. Curved or zero-length
            // walls return null.
            static Solid WallFootprint(Wall wall)
            {
                if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line line)) return null;
                double half = wall.Width / 2.0 + SILHOUETTE_INFLATE_FEET;
                if (half <= 1e-6) return null;
                XYZ p0 = line.GetEndPoint(0);
                XYZ p1 = line.GetEndPoint(1);
                XYZ along = p1 - p0;
                if (along.GetLength() < 1e-6) return null;
                XYZ dir = along.Normalize();
                XYZ side = new XYZ(-dir.Y, dir.X, 0) * half;
                XYZ start = p0 - dir * half;
                XYZ end = p1 + dir * half;
                XYZ c0 = new XYZ(start.X + side.X, start.Y + side.Y, 0);
                XYZ c1 = new XYZ(end.X + side.X, end.Y + side.Y, 0);
                XYZ c2 = new XYZ(end.X - side.X, end.Y - side.Y, 0);
                XYZ c3 = new XYZ(start.X - side.X, start.Y - side.Y, 0);
                CurveLoop loop = new CurveLoop();
                loop.Append(Line.CreateBound(c0, c1));
                loop.Append(Line.CreateBound(c1, c2));
                loop.Append(Line.CreateBound(c2, c3));
                loop.Append(Line.CreateBound(c3, c0));
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop }, XYZ.BasisZ, SILHOUETTE_SOLID_HEIGHT);
            }

            Solid union = null;
            int unioned = 0, skipped = 0;
            var failed = new List<Solid>();
            foreach (ElementId id in wallIds)
            {
                if (!(doc.GetElement(id) is Wall wall)) continue;
                Solid footprint;
                try { footprint = WallFootprint(wall); }
                catch (Exception ex)
                {
                    skipped++;
                    logger.Info($"Silhouette: skipped wall {wall.Id} ({ex.Message}).");
                    continue;
                }
                // A null footprint is counted as skipped. The first footprint starts the union.
                if (footprint == null) skipped++;
                else if (union == null) { union = footprint; unioned++; }
                else
                {
                    try
                    {
                        // A failed union keeps the footprint for the retry passes rather than
                        // dropping it at once.
                        union = BooleanOperationsUtils.ExecuteBooleanOperation(union, footprint, BooleanOperationsType.Union);
                        unioned++;
                    }
                    catch { failed.Add(footprint); }
                }
            }

            // Later passes may succeed once other footprints have joined the union. There are at
            // most three passes.
            for (int pass = 0; pass < 3 && failed.Count > 0 && union != null; pass++)
            {
                var stillFailed = new List<Solid>();
                foreach (Solid s in failed)
                {
                    try
                    {
                        union = BooleanOperationsUtils.ExecuteBooleanOperation(union, s, BooleanOperationsType.Union);
                        unioned++;
                    }
                    catch { stillFailed.Add(s); }
                }
                failed = stillFailed;
            }
            if (failed.Count > 0)
            {
                skipped += failed.Count;
                logger.Info($"Silhouette: {failed.Count} footprint(s) still failed to union after retries.");
            }
            if (union == null)
            {
                logger.Info("Silhouette: no wall solids could be built.");
                return null;
            }

            PlanarFace topFace = null;
            foreach (Face face in union.Faces)
            {
                // The highest face with an upward normal is taken as the top.
                if (face is PlanarFace pf && pf.FaceNormal.Z > 0.9 &&
                    (topFace == null || pf.Origin.Z > topFace.Origin.Z))
                    topFace = pf;
            }
            if (topFace == null)
            {
                logger.Info("Silhouette: union solid had no top face.");
                return null;
            }

            CurveLoop outer = null;
            double bestArea = -1.0;
            // The loop with the largest box from its curve start points is taken as the outline.
            // Inner holes, such as courtyards, have smaller boxes.
            foreach (CurveLoop loop in topFace.GetEdgesAsCurveLoops())
            {
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                foreach (Curve c in loop)
                {
                    XYZ p = c.GetEndPoint(0);
                    minX = Math.Min(minX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X);
                    maxY = Math.Max(maxY, p.Y);
                }
                double area = (maxX - minX) * (maxY - minY);
                if (area > bestArea)
                {
                    bestArea = area;
                    outer = loop;
                }
            }
            if (outer == null) return null;

            var vertices = new List<XYZ>();
            // Each curve's start point becomes one vertex, in loop order.
            foreach (Curve c in outer) vertices.Add(c.GetEndPoint(0));
            logger.Info($"Silhouette: unioned {unioned} wall(s), skipped {skipped}, outer loop has {vertices.Count} vertices.");
            return vertices;
        }

        /// <summary>Extent of each outline side's axis-aligned edges, taken from the
        /// counter-clockwise silhouette loop.</summary>
        private static SideExtents ComputeSideExtents(Document doc, ICollection<ElementId> wallIds, FileLogger logger)
        {
            List<XYZ> loop = BuildOuterLoop(doc, wallIds, logger);
            if (loop == null || loop.Count < 4) return null;

            // This is the shoelace sum, equal to twice the signed area. A negative sum means
            // clockwise, and the list is reversed so the loop runs counter-clockwise.
            double signedArea = 0.0;
            for (int i = 0; i < loop.Count; i++)
            {
                XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                signedArea += a.X * b.Y - b.X * a.Y;
            }
            if (signedArea < 0.0) loop.Reverse();

            var ext = new SideExtents();
            for (int i = 0; i < loop.Count; i++)
            {
                XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                // In a counter-clockwise loop the inside lies to the left. Edges heading +X are
                // therefore bottom, -X top, +Y right and -Y left. For the square (0,0), (10,0),
                // (10,10), (0,10), the first edge is bottom and the second is right.
                if (Math.Abs(dy) < 0.0001 && Math.Abs(dx) > 0.0001)
                {
                    double lo = Math.Min(a.X, b.X), hi = Math.Max(a.X, b.X);
                    if (dx > 0.0) { ext.BottomLo = Math.Min(ext.BottomLo, lo); ext.BottomHi = Math.Max(ext.BottomHi, hi); }
                    else { ext.TopLo = Math.Min(ext.TopLo, lo); ext.TopHi = Math.Max(ext.TopHi, hi); }
                }
                else if (Math.Abs(dx) < 0.0001 && Math.Abs(dy) > 0.0001)
                {
                    double lo = Math.Min(a.Y, b.Y), hi = Math.Max(a.Y, b.Y);
                    if (dy > 0.0) { ext.RightLo = Math.Min(ext.RightLo, lo); ext.RightHi = Math.Max(ext.RightHi, hi); }
                    else { ext.LeftLo = Math.Min(ext.LeftLo, lo); ext.LeftHi = Math.Max(ext.LeftHi, hi); }
                }
            }
            return ext;
        }

        /// <summary>Total width of the layers outside the wall's core.</summary>
        private static double ExteriorFinishThickness(Wall wall)
        {
            // Compound structure layers are ordered from the exterior inward, so the layers before
            // the first core layer form the exterior finish. For example, 0.05 plus 0.04 gives
            // 0.09 ft. A type with no structure gives 0.
            CompoundStructure cs = wall.WallType?.GetCompoundStructure();
            if (cs == null) return 0.0;
            int firstCore = cs.GetFirstCoreLayerIndex();
            IList<CompoundStructureLayer> layers = cs.GetLayers();
            double total = 0.0;
            for (int i = 0; i < firstCore; i++) total += layers[i].Width;
            return total;
        }

        private static bool IsAngledWall(Wall wall)
        {
            if (!(wall.Location is LocationCurve lc)) return false;
            // Curved walls count as angled. A wall with no location curve does not.
            if (!(lc.Curve is Line line)) return true;
            XYZ dir = line.Direction;
            // A 45 degree wall has both components near 0.707, below 0.99, so it counts as angled.
            return Math.Abs(dir.X) <= NORMAL_TOLERANCE && Math.Abs(dir.Y) <= NORMAL_TOLERANCE;
        }

        /// <summary>Elevation band of the view's storey: from the nearest room level
        /// below to the nearest room level above, or a fixed band around the view
        /// level when no rooms exist.</summary>
        private static (double below, double above) StoryBounds(Document doc, ViewPlan view)
        {
            // Only levels that host rooms count. The nearest ones more than 0.1 ft below and above
            // the view level bound the storey. With room levels 0, 10 and 20 and the view at 10,
            // the band is (0, 20).
            double elevation = view.GenLevel?.Elevation ?? double.NaN;
            var levels = new HashSet<double>();
            if (!double.IsNaN(elevation))
            {
                foreach (Element room in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
                {
                    if (doc.GetElement(room.LevelId) is Level level) levels.Add(level.Elevation);
                }
            }
            // With no rooms the band is elevation -4 to +8. If the view has no level, both bounds
            // are NaN.
            if (double.IsNaN(elevation) || levels.Count == 0)
                return (elevation - STORY_DOWN_FEET, elevation + STORY_UP_FEET);

            double below = double.NegativeInfinity, above = double.PositiveInfinity;
            foreach (double e in levels)
            {
                if (e < elevation - 0.1 && e > below) below = e;
                if (e > elevation + 0.1 && e < above) above = e;
            }
            return (below, above);
        }

        /// <summary>
        /// Keeps every wall visible in the view, interior ones included, whose level elevation lies
        /// strictly inside the storey band. A wall with no level reads as negative infinity and is
        /// skipped. With no view level, no filtering happens.
        /// </summary>
        private static ICollection<ElementId> GetEnvelopeWallIds(Document doc, ViewPlan view, FileLogger logger)
        {
            var ids = new HashSet<ElementId>();
            Level viewLevel = view.GenLevel;
            (double below, double above) = StoryBounds(doc, view);
            int offStory = 0;
            foreach (Element el in new FilteredElementCollector(doc, view.Id)
                         .OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType())
            {
                if (!(el is Wall wall)) continue;
                if (viewLevel != null)
                {
                    double wallElevation = (doc.GetElement(wall.LevelId) as Level)?.Elevation ?? double.NegativeInfinity;
                    if (wallElevation <= below || wallElevation >= above)
                    {
                        offStory++;
                        continue;
                    }
                }
                ids.Add(wall.Id);
            }
            logger.Info($"Envelope: {ids.Count} wall(s) on '{view.Name}', story=({below:F2},{above:F2}) ft from floor-plan levels; {offStory} off-story skipped.");
            return ids;
        }

        /// <summary>
        /// For each wall, records angled-wall boxes and the exterior side faces' centres. Those
        /// centres set the raw extent, the straight per-direction extent and the outermost Side per
        /// direction after any finish inset. Z is then set to the level, and sides are pushed out
        /// to covered stairs.
        /// </summary>
        private static Targets FindOuterTargets(Document doc, ICollection<ElementId> wallIds, ViewPlan view,
            SnapMode mode, FileLogger logger)
        {
            var t = new Targets();
            bool haveZ = false;
            foreach (ElementId id in wallIds)
            {
                if (!(doc.GetElement(id) is Wall wall)) continue;

                if (IsAngledWall(wall))
                {
                    BoundingBoxXYZ bb = wall.get_BoundingBox(view);
                    if (bb != null)
                    {
                        if (bb.Min.X < t.AngMinX) t.AngMinX = bb.Min.X;
                        if (bb.Max.X > t.AngMaxX) t.AngMaxX = bb.Max.X;
                        if (bb.Min.Y < t.AngMinY) t.AngMinY = bb.Min.Y;
                        if (bb.Max.Y > t.AngMaxY) t.AngMaxY = bb.Max.Y;
                    }
                }

                double finish = ExteriorFinishThickness(wall);
                // Here the exterior finish is measured for every wall but applied only in Stud
                // mode to walls thinner than 0.75 ft.
                double inset = mode == SnapMode.Finish || wall.Width >= THICK_TOTAL_FEET ? 0.0 : finish;
                IList<Reference> sideFaces;
                // Walls whose exterior side faces cannot be read are skipped entirely.
                try { sideFaces = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior); }
                catch { continue; }
                if (sideFaces == null) continue;

                foreach (Reference r in sideFaces)
                {
                    if (!(wall.GetGeometryObjectFromReference(r) is PlanarFace pf)) continue;
                    XYZ n = pf.FaceNormal;
                    if (Math.Abs(n.Z) > 1.0 - NORMAL_TOLERANCE) continue;
                    BoundingBoxUV uv = pf.GetBoundingBox();
                    XYZ c = pf.Evaluate((uv.Min + uv.Max) * 0.5);
                    // The first face centre gives a provisional Z, which the level's elevation
                    // replaces below when the view has a level.
                    if (!haveZ) { t.Z = c.Z; haveZ = true; }
                    // The raw extent includes every non-horizontal exterior face centre, angled
                    // faces too.
                    if (c.X < t.RawMinX) t.RawMinX = c.X;
                    if (c.X > t.RawMaxX) t.RawMaxX = c.X;
                    if (c.Y < t.RawMinY) t.RawMinY = c.Y;
                    if (c.Y > t.RawMaxY) t.RawMaxY = c.Y;

                    if (n.X < -NORMAL_TOLERANCE)
                    {
                        if (c.X < t.OrthoMinX) t.OrthoMinX = c.X;
                        // The comparison uses the inset coordinate. A left face at X = 0 with a
                        // 0.1 ft finish scores 0.1 and is marked as needing a plane.
                        double coord = c.X + inset;
                        if (coord < t.Left.Coord)
                        {
                            t.Left.Coord = coord;
                            t.Left.FinishRef = r;
                            t.Left.NeedsPlane = inset > 1e-6;
                        }
                    }
                    else if (n.X > NORMAL_TOLERANCE)
                    {
                        if (c.X > t.OrthoMaxX) t.OrthoMaxX = c.X;
                        double coord = c.X - inset;
                        if (coord > t.Right.Coord)
                        {
                            t.Right.Coord = coord;
                            t.Right.FinishRef = r;
                            t.Right.NeedsPlane = inset > 1e-6;
                        }
                    }
                    else if (n.Y < -NORMAL_TOLERANCE)
                    {
                        if (c.Y < t.OrthoMinY) t.OrthoMinY = c.Y;
                        double coord = c.Y + inset;
                        if (coord < t.Bottom.Coord)
                        {
                            t.Bottom.Coord = coord;
                            t.Bottom.FinishRef = r;
                            t.Bottom.NeedsPlane = inset > 1e-6;
                        }
                    }
                    else if (n.Y > NORMAL_TOLERANCE)
                    {
                        if (c.Y > t.OrthoMaxY) t.OrthoMaxY = c.Y;
                        double coord = c.Y - inset;
                        if (coord > t.Top.Coord)
                        {
                            t.Top.Coord = coord;
                            t.Top.FinishRef = r;
                            t.Top.NeedsPlane = inset > 1e-6;
                        }
                    }
                }
            }

            // ProjectElevation places all dimension lines and helper planes at the level's height.
            if (view.GenLevel != null) t.Z = view.GenLevel.ProjectElevation;

            (double stairMinX, double stairMaxX, double stairMinY, double stairMaxY) =
                FindCoveredStairEdges(doc, view, wallIds, logger);
            // Each side moves out only when a covered stair edge lies more than 1 ft beyond it.
            ExtendSideOutward(t.Left, -1, stairMinX, logger, "left");
            ExtendSideOutward(t.Right, 1, stairMaxX, logger, "right");
            ExtendSideOutward(t.Bottom, -1, stairMinY, logger, "bottom");
            ExtendSideOutward(t.Top, 1, stairMaxY, logger, "top");

            logger.Info($"Targets ({mode}): X=[{t.Left.Coord:F2},{t.Right.Coord:F2}] Y=[{t.Bottom.Coord:F2},{t.Top.Coord:F2}] " +
                        $"studPlanes L{t.Left.NeedsPlane}/R{t.Right.NeedsPlane}/B{t.Bottom.NeedsPlane}/T{t.Top.NeedsPlane}");
            logger.Info($"Ortho extent: X=[{t.OrthoMinX:F2},{t.OrthoMaxX:F2}] Y=[{t.OrthoMinY:F2},{t.OrthoMaxY:F2}]");
            if (t.HasAngled)
            {
                logger.Info($"Angled-wall extent: X=[{t.AngMinX:F2},{t.AngMaxX:F2}] Y=[{t.AngMinY:F2},{t.AngMaxY:F2}] " +
                            $"(overrun past ortho L{t.OrthoMinX - t.AngMinX:F1}/R{t.AngMaxX - t.OrthoMaxX:F1}/" +
                            $"B{t.OrthoMinY - t.AngMinY:F1}/T{t.AngMaxY - t.OrthoMaxY:F1} ft; >{OPEN_SIDE_TOL_FEET:F0}ft ⇒ open)");
            }
            else
            {
                logger.Info("Angled-wall extent: none (no angled walls) — no axis can be open.");
            }
            return t;
        }

        /// <summary>Extents of stairs that project past the walls and are mostly
        /// under a roof; infinite values where none qualify.</summary>
        private static (double minX, double maxX, double minY, double maxY) FindCoveredStairEdges(
            Document doc, ViewPlan view, ICollection<ElementId> wallIds, FileLogger logger)
        {
            // Infinite values stand for "no qualifying stair" and tell ExtendSideOutward to leave
            // that side as it is.
            double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
            double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
            double wMinX = double.PositiveInfinity, wMaxX = double.NegativeInfinity;
            double wMinY = double.PositiveInfinity, wMaxY = double.NegativeInfinity;

            foreach (ElementId id in wallIds)
            {
                if (!(doc.GetElement(id) is Wall wall)) continue;
                BoundingBoxXYZ bb = wall.get_BoundingBox(view);
                if (bb == null) continue;
                if (bb.Min.X < wMinX) wMinX = bb.Min.X;
                if (bb.Max.X > wMaxX) wMaxX = bb.Max.X;
                if (bb.Min.Y < wMinY) wMinY = bb.Min.Y;
                if (bb.Max.Y > wMaxY) wMaxY = bb.Max.Y;
            }
            // Without any wall box there is nothing to compare stairs against.
            if (double.IsInfinity(wMinX)) return (minX, maxX, minY, maxY);

            List<Solid> roofs = CollectRoofSolids(doc);
            // Roof hits are tested from this floor height. Without a level it is 0.
            double floorZ = view.GenLevel?.ProjectElevation ?? 0.0;
            double margin = 6.0;
            foreach (Element stair in new FilteredElementCollector(doc, view.Id)
                         .OfCategory(BuiltInCategory.OST_Stairs).WhereElementIsNotElementType())
            {
                BoundingBoxXYZ bb = stair.get_BoundingBox(view);
                if (bb == null) continue;
                // Stairs whose box lies more than 6 ft outside the wall box are ignored.
                if (bb.Max.X < wMinX - margin || bb.Min.X > wMaxX + margin ||
                    bb.Max.Y < wMinY - margin || bb.Min.Y > wMaxY + margin)
                    continue;

                // The projection is how far the stair box passes the wall box on its worst side.
                double projects = Math.Max(Math.Max(wMinX - bb.Min.X, bb.Max.X - wMaxX),
                                           Math.Max(wMinY - bb.Min.Y, bb.Max.Y - wMaxY));
                if (projects <= STAIR_PROJECT_TOL_FEET) continue;

                int samples = 0, covered = 0;
                for (int i = 0; i < STAIR_COVERAGE_GRID; i++)
                {
                    for (int j = 0; j < STAIR_COVERAGE_GRID; j++)
                    {
                        // The grid includes the box edges: i from 0 to 5 divided by 5 gives
                        // fractions 0, 0.2 and so on up to 1.
                        double x = bb.Min.X + (bb.Max.X - bb.Min.X) * i / (STAIR_COVERAGE_GRID - 1.0);
                        double y = bb.Min.Y + (bb.Max.Y - bb.Min.Y) * j / (STAIR_COVERAGE_GRID - 1.0);
                        samples++;
                        if (IsUnderRoof(x, y, floorZ, roofs)) covered++;
                    }
                }
                double coverage = samples > 0 ? (double)covered / samples : 0.0;
                if (coverage < STAIR_COVERAGE_MIN)
                {
                    logger.Info($"Stair {stair.Id}: projects {projects:F1} ft but only {coverage:P0} under a roof (open steps) — not dimensioned.");
                    continue;
                }

                // Qualifying stairs widen the returned extent by their whole box, not just their
                // projecting side.
                if (bb.Min.X < minX) minX = bb.Min.X;
                if (bb.Max.X > maxX) maxX = bb.Max.X;
                if (bb.Min.Y < minY) minY = bb.Min.Y;
                if (bb.Max.Y > maxY) maxY = bb.Max.Y;
                logger.Info($"Stair {stair.Id}: {coverage:P0} covered + projects {projects:F1} ft → extends overall to X[{bb.Min.X:F1},{bb.Max.X:F1}] Y[{bb.Min.Y:F1},{bb.Max.Y:F1}].");
            }
            return (minX, maxX, minY, maxY);
        }

        private static void ExtendSideOutward(Side side, int toward, double stairEdge, FileLogger logger, string name)
        {
            if (!side.Found || double.IsInfinity(stairEdge)) return;
            // Example: a left side at X 0 and a stair edge at -5 give extra = 5. That is over 1
            // ft, so the side moves to -5.
            double extra = toward > 0 ? stairEdge - side.Coord : side.Coord - stairEdge;
            if (extra <= STAIR_PROJECT_TOL_FEET) return;
            side.Coord = stairEdge;
            // No face lies at the new coordinate, so a plane is required. FinishRef is kept, which
            // leaves Found true.
            side.NeedsPlane = true;
            logger.Info($"Overall {name} extended {extra:F2} ft out to covered stair edge {stairEdge:F2}.");
        }

        private static List<Solid> CollectRoofSolids(Document doc)
        {
            var solids = new List<Solid>();
            // Coarse detail is enough because only ray hits against the solids matter. Solids with
            // no volume are dropped.
            Options opts = new Options { DetailLevel = ViewDetailLevel.Coarse };
            foreach (Element roof in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_Roofs).WhereElementIsNotElementType())
            {
                GeometryElement geom;
                try { geom = roof.get_Geometry(opts); }
                catch { continue; }
                if (geom == null) continue;
                foreach (GeometryObject obj in geom)
                {
                    if (obj is Solid solid && solid.Volume > 1e-6) solids.Add(solid);
                }
            }
            return solids;
        }

        private static bool IsUnderRoof(double x, double y, double floorZ, List<Solid> roofSolids)
        {
            if (roofSolids.Count == 0) return false;
            // A vertical segment from 1 ft below the floor to 100 ft above it. Any hit on any roof
            // solid counts as covered.
            Line ray = Line.CreateBound(new XYZ(x, y, floorZ - 1.0), new XYZ(x, y, floorZ + 100.0));
            var opts = new SolidCurveIntersectionOptions();
            foreach (Solid roof in roofSolids)
            {
                try
                {
                    SolidCurveIntersection hit = roof.IntersectWithCurve(ray, opts);
                    if (hit != null && hit.SegmentCount > 0) return true;
                }
                catch { }
            }
            return false;
        }

        private static bool IsExteriorWall(Wall wall)
        {
            WallType type = wall?.WallType;
            if (type == null) return false;
            // The wall function is checked first. The name keywords catch types whose function is
            // set otherwise.
            if (type.Function == WallFunction.Exterior) return true;
            string name = type.Name ?? string.Empty;
            foreach (string keyword in EXTERIOR_WALL_KEYWORDS)
            {
                if (name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Places one blue string per side through the centre references of exterior windows hosted
        /// in the storey's walls. Corner ends are added where the outline reaches them, and
        /// fallbacks to the outermost windows are used otherwise.
        /// </summary>
        private static int CreateWindowDimensions(Document doc, ViewPlan view, ICollection<ElementId> wallIds,
            Targets t, double winOffset, SnapMode mode, FileLogger logger)
        {
            SideExtents ext = null;

            (bool vertical, Side loSide, Side hiSide, double lineCoord, double spanLo, double spanHi) Layout(WinSide s)
            {
                switch (s)
                {
                    case WinSide.Bottom: return (false, t.Left, t.Right, t.RawMinY - winOffset, t.RawMinY, t.RawMaxY);
                    case WinSide.Top: return (false, t.Left, t.Right, t.RawMaxY + winOffset, t.RawMinY, t.RawMaxY);
                    case WinSide.Right: return (true, t.Bottom, t.Top, t.RawMaxX + winOffset, t.RawMinX, t.RawMaxX);
                    case WinSide.Left: return (true, t.Bottom, t.Top, t.RawMinX - winOffset, t.RawMinX, t.RawMaxX);
                    default: return (false, t.Left, t.Right, 0.0, 0.0, 0.0);
                }
            }

            // Bottom and right always run corner to corner; top and left only when
            // their outline edge reaches the building's extreme.
            bool Reaches(WinSide s, double sideExtent, double globalExtreme)
            {
                // ext is read when the function runs. It is assigned below before any call, so a
                // silhouette failure (ext null) lets every end through.
                if (s == WinSide.Bottom || s == WinSide.Right || ext == null) return true;
                return Math.Abs(sideExtent - globalExtreme) <= 0.75;
            }

            // Only top and left can lose an end. Their outline edge must come within 0.75 ft of
            // the building's raw extreme.
            bool UseLoEnd(WinSide s) => s switch
            {
                WinSide.Top => Reaches(s, ext?.TopLo ?? 0.0, t.RawMinX),
                WinSide.Left => Reaches(s, ext?.LeftLo ?? 0.0, t.RawMinY),
                _ => true,
            };

            bool UseHiEnd(WinSide s) => s switch
            {
                WinSide.Top => Reaches(s, ext?.TopHi ?? 0.0, t.RawMaxX),
                WinSide.Left => Reaches(s, ext?.LeftHi ?? 0.0, t.RawMaxY),
                _ => true,
            };

            // The wall ids are reused as a set when they already are one, so host lookups are
            // quick.
            HashSet<ElementId> hostIds = wallIds as HashSet<ElementId> ?? new HashSet<ElementId>(wallIds);
            var bySide = new Dictionary<WinSide, List<(Reference Ref, double Pos)>>();
            foreach (WinSide s in Enum.GetValues(typeof(WinSide)))
                bySide[s] = new List<(Reference Ref, double Pos)>();

            foreach (Element el in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_Windows).WhereElementIsNotElementType())
            {
                if (!(el is FamilyInstance fi)) continue;
                // All windows in the document are scanned. Only those hosted by an exterior wall
                // from this storey's set are kept.
                if (!(fi.Host is Wall host) || !hostIds.Contains(host.Id) || !IsExteriorWall(host)) continue;
                if (!(fi.Location is LocationPoint lp)) continue;

                XYZ facing = fi.FacingOrientation;
                WinSide side;
                double pos;
                // Each window's side follows its facing direction, for example facing +X means
                // right. Its position is the location coordinate along that side.
                if (Math.Abs(facing.X) > NORMAL_TOLERANCE)
                {
                    side = facing.X > 0.0 ? WinSide.Right : WinSide.Left;
                    pos = lp.Point.Y;
                }
                else if (Math.Abs(facing.Y) > NORMAL_TOLERANCE)
                {
                    side = facing.Y > 0.0 ? WinSide.Top : WinSide.Bottom;
                    pos = lp.Point.X;
                }
                else continue;

                IList<Reference> centreRefs = null;
                // The first centre left/right reference is used. A window without one is logged
                // and left out.
                try { centreRefs = fi.GetReferences(FamilyInstanceReferenceType.CenterLeftRight); }
                catch { }
                if (centreRefs == null || centreRefs.Count == 0)
                    logger.Info($"Window {fi.Id}: no centre reference available; skipped.");
                else
                    bySide[side].Add((centreRefs[0], pos));
            }

            // Merge coincident window centres per side.
            foreach (WinSide s in bySide.Keys.ToList())
            {
                var list = bySide[s];
                if (list.Count < 2) continue;
                list.Sort((a, b) => a.Pos.CompareTo(b.Pos));
                var merged = new List<(Reference Ref, double Pos)> { list[0] };
                // Sorted positions are compared with the last kept one. At 10.0, 10.2 and 10.6,
                // 10.2 merges into 10.0 and 10.6 is kept.
                foreach (var w in list)
                    if (Math.Abs(w.Pos - merged[merged.Count - 1].Pos) > WINDOW_MERGE_FEET)
                        merged.Add(w);
                if (merged.Count != list.Count)
                    logger.Info($"Window side {s}: merged {list.Count - merged.Count} coincident centre(s).");
                bySide[s] = merged;
            }

            ext = ComputeSideExtents(doc, wallIds, logger);

            var created = new List<ElementId>();
            var plans = new List<(WinSide side, bool vertical, double lineCoord, Reference loRef, Reference hiRef,
                double lo, double hi, List<(Reference Ref, double Pos)> windows)>();
            foreach (var kv in bySide)
            {
                var windows = kv.Value;
                if (windows.Count == 0) continue;
                var layout = Layout(kv.Key);
                Reference loRef = UseLoEnd(kv.Key)
                    ? ResolveEnd(doc, view, layout.loSide, !layout.vertical, layout.spanLo, layout.spanHi, t.Z, created)
                    : null;
                Reference hiRef = UseHiEnd(kv.Key)
                    ? ResolveEnd(doc, view, layout.hiSide, !layout.vertical, layout.spanLo, layout.spanHi, t.Z, created)
                    : null;
                // Without a corner reference, the string ends at the outermost window on that
                // side.
                double lo = loRef != null ? layout.loSide.Coord : windows.Min(w => w.Pos);
                double hi = hiRef != null ? layout.hiSide.Coord : windows.Max(w => w.Pos);
                int refCount = windows.Count + (loRef != null ? 1 : 0) + (hiRef != null ? 1 : 0);
                // A dimension needs at least two references. A single window with no corners is
                // skipped.
                if (refCount < 2)
                {
                    logger.Info($"Window side {kv.Key}: only {refCount} reference(s); a dimension needs ≥2 — skipped.");
                    continue;
                }
                plans.Add((kv.Key, layout.vertical, layout.lineCoord, loRef, hiRef, lo, hi, windows));
            }

            // Any end planes made while planning are regenerated once before the strings are
            // drawn.
            if (created.Count > 0) doc.Regenerate();

            var ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(WINDOW_LINE_COLOR);
            int count = 0;
            foreach (var p in plans)
            {
                ReferenceArray refs = new ReferenceArray();
                if (p.loRef != null) refs.Append(p.loRef);
                foreach (var w in p.windows.OrderBy(w => w.Pos)) refs.Append(w.Ref);
                if (p.hiRef != null) refs.Append(p.hiRef);

                Line line = p.vertical
                    ? Line.CreateBound(new XYZ(p.lineCoord, p.lo, t.Z), new XYZ(p.lineCoord, p.hi, t.Z))
                    : Line.CreateBound(new XYZ(p.lo, p.lineCoord, t.Z), new XYZ(p.hi, p.lineCoord, t.Z));
                Dimension dim;
                try { dim = doc.Create.NewDimension(view, line, refs); }
                catch (Exception ex)
                {
                    logger.Error($"Window side {p.side}: NewDimension failed", ex);
                    continue;
                }
                if (dim != null)
                {
                    // The blue colour is a per-view override of the new dimension, not a change to
                    // its type.
                    try { view.SetElementOverrides(dim.Id, ogs); }
                    catch (Exception ex) { logger.Error($"Window side {p.side}: could not colour dimension blue", ex); }
                }
                // A null dimension still reaches VerifyDimension, which logs it and counts 0.
                count += VerifyDimension(dim, p.hi - p.lo, $"window-{p.side}", logger);
            }

            logger.Info($"Window dimensioning: created {count} window string(s).");
            return count;
        }

        /// <summary>
        /// One axis-aligned planar wall face. Axis and Dir give its outward normal, Raw and Snapped
        /// its centre coordinate before and after the finish inset, and PerpLo, PerpHi and Area its
        /// extent for matching.
        /// </summary>
        private sealed class JogFace
        {
            public char Axis;
            public int Dir;
            public double Raw;
            public double Snapped;
            public Reference Ref;
            public bool NeedsPlane;
            public double Area;
            public double PerpLo;
            public double PerpHi;
        }

        /// <summary>
        /// One witness in a jog string. Coord is its position along the string, and Reach is where
        /// its helper plane stops. Plane is filled in when the plane is created; otherwise FaceRef
        /// is used.
        /// </summary>
        private sealed class Witness
        {
            public double Coord;
            public Reference FaceRef;
            public bool NeedsPlane;
            public bool Forced;
            public double Reach;
            public ReferencePlane Plane;
        }

        /// <summary>
        /// One outline string. LineCoord is the fixed coordinate of the dimension line, and Items
        /// are the witnesses sorted by Coord.
        /// </summary>
        private sealed class JogString
        {
            public bool Vertical;
            public double LineCoord;
            public List<Witness> Items = new List<Witness>();
        }

        /// <summary>
        /// The sentinel values stay when the outline has no edge on a side. Reaches then compares a
        /// huge number against the extreme and reports that the side does not reach it.
        /// </summary>
        private sealed class SideExtents
        {
            public double BottomLo = double.MaxValue;
            public double BottomHi = -double.MaxValue;
            public double TopLo = double.MaxValue;
            public double TopHi = -double.MaxValue;
            public double LeftLo = double.MaxValue;
            public double LeftHi = -double.MaxValue;
            public double RightLo = double.MaxValue;
            public double RightHi = -double.MaxValue;
        }

        private sealed class Side
        {
            /// <summary>
            /// Coord starts at the infinity that loses every comparison. It ends as the inset face
            /// coordinate or a stair edge.
            /// </summary>
            public double Coord;
            public Reference FinishRef;
            public bool NeedsPlane;
            /// <summary>
            /// Found depends only on a face reference having been captured. Moving Coord to a stair
            /// edge keeps it true.
            /// </summary>
            public bool Found => FinishRef != null;
        }

        /// <summary>
        /// Raw bounds come from all exterior face centres, Ortho bounds from axis-facing centres
        /// without inset, and Ang bounds from angled wall boxes. The four Sides hold the chosen
        /// dimension targets.
        /// </summary>
        private sealed class Targets
        {
            public readonly Side Left = new Side { Coord = double.PositiveInfinity };
            public readonly Side Right = new Side { Coord = double.NegativeInfinity };
            public readonly Side Bottom = new Side { Coord = double.PositiveInfinity };
            public readonly Side Top = new Side { Coord = double.NegativeInfinity };

            public double RawMinX = double.PositiveInfinity;
            public double RawMaxX = double.NegativeInfinity;
            public double RawMinY = double.PositiveInfinity;
            public double RawMaxY = double.NegativeInfinity;

            public double OrthoMinX = double.PositiveInfinity;
            public double OrthoMaxX = double.NegativeInfinity;
            public double OrthoMinY = double.PositiveInfinity;
            public double OrthoMaxY = double.NegativeInfinity;

            public double AngMinX = double.PositiveInfinity;
            public double AngMaxX = double.NegativeInfinity;
            public double AngMinY = double.PositiveInfinity;
            public double AngMaxY = double.NegativeInfinity;

            public double Z;
            public bool SuppressWidth;
            public bool SuppressDepth;

            /// <summary>
            /// AngMinX stays infinite until at least one angled wall has a box in the view.
            /// </summary>
            public bool HasAngled => !double.IsInfinity(AngMinX);

            /// <summary>
            /// A side is open only when its face exists and an angled wall passes the straight
            /// faces by more than tol.
            /// </summary>
            public bool LeftOpen(double tol) => Left.Found && OrthoMinX - AngMinX > tol;
            public bool RightOpen(double tol) => Right.Found && AngMaxX - OrthoMaxX > tol;
            public bool BottomOpen(double tol) => Bottom.Found && OrthoMinY - AngMinY > tol;
            public bool TopOpen(double tol) => Top.Found && AngMaxY - OrthoMaxY > tol;

            public bool HasWidth => Left.Found && Right.Found;
            public bool HasDepth => Bottom.Found && Top.Found;
            /// <summary>
            /// Width and Depth use the Side coordinates, so they reflect the inset and any stair
            /// extension rather than the raw face extent.
            /// </summary>
            public double Width => Right.Coord - Left.Coord;
            public double Depth => Top.Coord - Bottom.Coord;

            /// <summary>
            /// Only the pairs that exist are checked; why names the first failing span for the
            /// message.
            /// </summary>
            public bool SpansAreSane(double min, double max, out string why)
            {
                if (HasWidth && (Width < min || Width > max))
                {
                    why = $"width {Width:F2} ft";
                    return false;
                }
                if (HasDepth && (Depth < min || Depth > max))
                {
                    why = $"depth {Depth:F2} ft";
                    return false;
                }
                why = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Stud insets thin walls by their exterior finish. Finish measures to the faces
        /// themselves.
        /// </summary>
        private enum SnapMode
        {
            Stud = 0,
            Finish = 1,
        }

        /// <summary>
        /// Every value gets its own list in CreateWindowDimensions, and Layout maps each one to a
        /// dimension line position and its corner sides.
        /// </summary>
        private enum WinSide
        {
            Bottom = 0,
            Top = 1,
            Left = 2,
            Right = 3,
        }
    }
}
