/*
 * Shifts the elevation of an ordered, connected span of pressure pipes by deltaZ and reports the
 * effect, either before applying it or instead of applying it. AdjustPipeSpan validates the
 * request, resolves each handle to a PressurePipe of the named network, checks that consecutive
 * pipes touch, and works out which endpoint of the first and last pipe forms the outer span
 * boundary. It then builds old and new endpoints for each pipe, describes the part plugged into
 * each boundary through DescribeBoundary, and can sample cover against a TIN surface; all of this
 * reads the geometry before the move. Only when dryRun is explicitly false are the pipes and
 * boundary parts written, the latter through ShiftConnectedPart. Validation failures and caught
 * exceptions come back as JSON through Fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Civil3DBridge;
using Newtonsoft.Json;

namespace PipeNetworkTools
{
    /// <summary>
    /// Adjusts a contiguous span of PressurePipe entities: lowers/raises all pipes of the span together, keeping the connection to any parts beyond them physically connected.
    /// </summary>
    public static class PipeSpanElevator
    {
        /// <summary>
        /// This is the largest gap, in drawing units, allowed between the nearest endpoints of two
        /// consecutive pipes for them to count as joined.
        /// </summary>
        private const double ContiguityTolerance = 0.01;

        /// <summary>
        /// Each validation step returns on the first problem, before anything is opened for write,
        /// so a rejected request leaves the drawing unchanged.
        /// </summary>
        public static string AdjustPipeSpan(Transaction transaction, Database database, NetworkRequest request)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(request.NetworkName))
                {
                    return Fail("networkName is required.");
                }
                if (request.PipeHandles == null || request.PipeHandles.Length == 0)
                {
                    return Fail("pipeHandles (ordered, contiguous span) is required and must not be empty.");
                }
                if (!request.DeltaZ.HasValue)
                {
                    return Fail("deltaZ is required (negative = lower, positive = raise).");
                }
                double deltaZ = request.DeltaZ.Value;
                // A missing DryRun counts as true, so a caller must send false to change the
                // drawing.
                bool dryRun = request.DryRun ?? true;
                double? maxBendDeg = request.MaxBendDeg;

                var pipes = new List<PressurePipe>();
                foreach (string handle in request.PipeHandles)
                {
                    ObjectId pipeId;
                    try
                    {
                        // An exception from CommandResult.hui fails the whole request with that
                        // exception's message.
                        pipeId = CommandResult.hui(database, handle);
                    }
                    catch (Exception handleError)
                    {
                        return Fail("pipeHandles: " + handleError.Message);
                    }
                    DBObject obj;
                    try
                    {
                        obj = transaction.GetObject(pipeId, OpenMode.ForRead);
                    }
                    catch (Exception openError)
                    {
                        return Fail("Could not open handle '" + handle + "': " + openError.Message);
                    }
                    var pipe = obj as PressurePipe;
                    if (pipe == null)
                    {
                        return Fail("Handle '" + handle + "' is a " + obj.GetType().Name + ", not a PressurePipe.");
                    }
                    string pipeNetworkName = null;
                    try
                    {
                        pipeNetworkName = pipe.NetworkName;
                    }
                    catch
                    {
                        // ignore
                    }
                    // A pipe whose network name cannot be read compares as an empty string, so it
                    // never matches the required non-blank networkName.
                    if (!string.Equals(pipeNetworkName ?? "", request.NetworkName, StringComparison.OrdinalIgnoreCase))
                    {
                        return Fail("Pipe '" + handle + "' belongs to network '" + pipeNetworkName + "', not '" + request.NetworkName + "'.");
                    }
                    pipes.Add(pipe);
                }

                // These defaults describe a lone pipe. With one handle the loop does not run, so
                // the boundaries are that pipe's own start and end.
                bool fromFirstStart = true;
                bool fromLastEnd = false;
                for (int index = 0; index < pipes.Count - 1; index++)
                {
                    PressurePipe current = pipes[index];
                    PressurePipe next = pipes[index + 1];
                    (bool jointAtCurrentStart, bool jointAtNextStart, double gap) = FindNearestEnds(current, next);
                    if (gap > ContiguityTolerance)
                    {
                        return Fail(
                            $"pipeHandles[{index}] ('{request.PipeHandles[index]}') and pipeHandles[{index + 1}] ('{request.PipeHandles[index + 1]}') " +
                            $"are not contiguous — nearest endpoints are {gap:F4} m apart (tolerance {ContiguityTolerance} m). " +
                            "pipeHandles must be an ordered, physically connected span."
                        );
                    }
                    // The first pipe's outer boundary is the endpoint its joint does not use. For
                    // example, if A's start meets B's start, jointAtCurrentStart is true and
                    // fromFirstStart is false, which selects A.EndPoint.
                    if (index == 0)
                    {
                        fromFirstStart = !jointAtCurrentStart;
                    }
                    // The same rule applies to the last pipe: if its start is the joint, the span
                    // ends at its end point. With two pipes, index 0 is also Count-2, so both
                    // branches run in the same pass.
                    if (index == pipes.Count - 2)
                    {
                        fromLastEnd = !jointAtNextStart;
                    }
                }

                PressurePipe firstPipe = pipes[0];
                PressurePipe lastPipe = pipes[pipes.Count - 1];
                Point3d startBoundary = fromFirstStart ? firstPipe.StartPoint : firstPipe.EndPoint;
                PressurePartConnection startConnection = fromFirstStart ? firstPipe.StartConnection : firstPipe.EndConnection;
                Point3d endBoundary = fromLastEnd ? lastPipe.StartPoint : lastPipe.EndPoint;
                PressurePartConnection endConnection = fromLastEnd ? lastPipe.StartConnection : lastPipe.EndConnection;

                // Point3d is a value type, so startBoundary and endBoundary keep the pre-move
                // coordinates. These are later used to find the near end of connected pipes.
                Point3d newStartBoundary = new Point3d(startBoundary.X, startBoundary.Y, startBoundary.Z + deltaZ);
                Point3d newEndBoundary = new Point3d(endBoundary.X, endBoundary.Y, endBoundary.Z + deltaZ);

                var pipeReports = new List<object>();
                // Both ends move by the same deltaZ, so the slope reported here is unchanged by
                // the move. It is read from the pipe as it is and stays null if reading it throws.
                foreach (PressurePipe pipe in pipes)
                {
                    Point3d oldStart = pipe.StartPoint;
                    Point3d oldEnd = pipe.EndPoint;
                    Point3d newStart = new Point3d(oldStart.X, oldStart.Y, oldStart.Z + deltaZ);
                    Point3d newEnd = new Point3d(oldEnd.X, oldEnd.Y, oldEnd.Z + deltaZ);
                    double? slope = null;
                    try
                    {
                        slope = pipe.Slope;
                    }
                    catch
                    {
                        // ignore
                    }
                    pipeReports.Add(new
                    {
                        handle = CommandResult.hui(pipe.ObjectId),
                        pipeName = PartName(pipe),
                        oldStart = ToJsonPoint(oldStart),
                        oldEnd = ToJsonPoint(oldEnd),
                        newStart = ToJsonPoint(newStart),
                        newEnd = ToJsonPoint(newEnd),
                        slope = slope,
                    });
                }

                // Describing the boundaries is read-only and runs in both dry and real runs. A
                // null maxBendDeg means no bend is ever flagged.
                object endpointStart = DescribeBoundary(transaction, startConnection, startBoundary, newStartBoundary, maxBendDeg, "spanStart");
                object endpointEnd = DescribeBoundary(transaction, endConnection, endBoundary, newEndBoundary, maxBendDeg, "spanEnd");
                object endpointSurfaceScan = null;
                // Surface problems are returned inside endpointSurfaceScan with success false and
                // do not fail the whole call.
                if (!string.IsNullOrWhiteSpace(request.CheckSurface))
                {
                    ObjectId scanSurfaceId = SurfaceLookup.hsm(transaction, database, request.CheckSurface);
                    if (scanSurfaceId.IsNull)
                    {
                        endpointSurfaceScan = new
                        {
                            success = false,
                            error = "Surface '" + request.CheckSurface + "' not found.",
                        };
                    }
                    else
                    {
                        var surface = transaction.GetObject(scanSurfaceId, OpenMode.ForRead) as TinSurface;
                        if (surface == null)
                        {
                            endpointSurfaceScan = new
                            {
                                success = false,
                                error = "Surface '" + request.CheckSurface + "' is not a TIN surface.",
                            };
                        }
                        else
                        {
                            var scanned = new List<object>();
                            // Each pipe is sampled at its start, midpoint and end. The midpoint's
                            // old elevation is the average of the end elevations, and its new
                            // elevation adds deltaZ.
                            foreach (PressurePipe pipe in pipes)
                            {
                                Point3d start = pipe.StartPoint;
                                Point3d end = pipe.EndPoint;
                                Point3d mid = new Point3d(
                                    (start.X + end.X) / 2.0,
                                    (start.Y + end.Y) / 2.0,
                                    ((start.Z + end.Z) / 2.0) + deltaZ
                                );
                                scanned.Add(SampleSurface(surface, "start", start.X, start.Y, start.Z + deltaZ, start.Z, pipe));
                                scanned.Add(SampleSurface(surface, "mid", mid.X, mid.Y, mid.Z, (start.Z + end.Z) / 2.0, pipe));
                                scanned.Add(SampleSurface(surface, "end", end.X, end.Y, end.Z + deltaZ, end.Z, pipe));
                            }
                            endpointSurfaceScan = new
                            {
                                success = true,
                                surface = request.CheckSurface,
                                pipes = scanned,
                            };
                        }
                    }
                }

                // Writing happens only after all reporting, so the reports above describe the
                // geometry before the shift.
                if (!dryRun)
                {
                    foreach (string handle in request.PipeHandles)
                    {
                        // The handles are resolved again from the request and opened for write,
                        // and the span pipes are moved before the boundary parts.
                        ObjectId pipeId = CommandResult.hui(database, handle);
                        var writablePipe = (PressurePipe)transaction.GetObject(pipeId, OpenMode.ForWrite);
                        Point3d start = writablePipe.StartPoint;
                        Point3d end = writablePipe.EndPoint;
                        writablePipe.StartPoint = new Point3d(start.X, start.Y, start.Z + deltaZ);
                        writablePipe.EndPoint = new Point3d(end.X, end.Y, end.Z + deltaZ);
                    }

                    // Connected parts are located from the old boundary points captured earlier.
                    // At this point each connected pipe's near end still sits where the span used
                    // to end.
                    ShiftConnectedPart(transaction, startConnection, startBoundary, deltaZ);
                    ShiftConnectedPart(transaction, endConnection, endBoundary, deltaZ);
                }

                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    dryRun = dryRun,
                    networkName = request.NetworkName,
                    deltaZ = deltaZ,
                    pipes = pipeReports,
                    endpointStart = endpointStart,
                    endpointEnd = endpointEnd,
                    endpointSurfaceScan = endpointSurfaceScan
                });
            }
            catch (Exception error)
            {
                return Fail(error.Message);
            }
        }

        /// <summary>
        /// Reports, without changing anything, what is attached at one span boundary. The end
        /// counts as open when the connection is null, reports Open, or cannot be read; otherwise
        /// the result is labelled pipe, fitting, appurtenance or unrecognized.
        /// </summary>
        private static object DescribeBoundary(Transaction transaction, PressurePartConnection connection, Point3d oldBoundary, Point3d newBoundary, double? maxBendDeg, string endpointLabel)
        {
            bool isOpen = true;
            try
            {
                isOpen = connection == null || connection.Open;
            }
            catch
            {
                // ignore
            }

            if (isOpen)
            {
                return new
                {
                    endpoint = endpointLabel,
                    disposition = "open",
                    message = "Span boundary is a free/unconnected end (network terminus or no part plugged in here).",
                };
            }

            ObjectId connectedId = ObjectId.Null;
            try
            {
                connectedId = connection.ConnectedId;
            }
            catch
            {
                // ignore
            }

            // A closed connection with no usable ConnectedId is also reported as open.
            if (connectedId.IsNull || !connectedId.IsValid)
            {
                return new
                {
                    endpoint = endpointLabel,
                    disposition = "open",
                    message = "Connection reports not open but has no valid ConnectedId — treating as free end.",
                };
            }

            DBObject connected;
            try
            {
                connected = transaction.GetObject(connectedId, OpenMode.ForRead);
            }
            catch (Exception openError)
            {
                return new
                {
                    endpoint = endpointLabel, disposition = "unknown", message = "Could not open connected object: " + openError.Message,
                };
            }

            var connectedPipe = connected as PressurePipe;
            if (connectedPipe != null)
            {
                // The far end is whichever endpoint of the connected pipe lies farther from the
                // old boundary. It stays fixed while the near end follows the span, so the
                // connected pipe pivots about it.
                Point3d farEnd = connectedPipe.StartPoint.DistanceTo(oldBoundary) <= connectedPipe.EndPoint.DistanceTo(oldBoundary) ? connectedPipe.EndPoint : connectedPipe.StartPoint;
                // Example: a far end at (0,0,0), an old boundary at (10,0,0) and deltaZ -0.5 give
                // an old slope of 0, a new slope of -5 percent and a bend of about 2.86 degrees.
                double? oldSlope = SlopePercent(farEnd, oldBoundary);
                double? newSlope = SlopePercent(farEnd, newBoundary);
                double bendAngle = BendAngleDegrees(farEnd, oldBoundary, newBoundary);
                // A bend is flagged only when a maximum was supplied and the angle is strictly
                // greater than it.
                bool exceedsSpec = maxBendDeg.HasValue && bendAngle > maxBendDeg.Value;
                return new
                {
                    endpoint = endpointLabel,
                    disposition = "pipe",
                    connectedHandle = CommandResult.hui(connectedPipe.ObjectId),
                    connectedName = PartName(connectedPipe),
                    connectedFarEnd = ToJsonPoint(farEnd),
                    oldBoundary = ToJsonPoint(oldBoundary),
                    newBoundary = ToJsonPoint(newBoundary),
                    oldSlopePercent = oldSlope,
                    newSlopePercent = newSlope,
                    newBendAngleDegrees = bendAngle,
                    bendAngleExceedsSpec = exceedsSpec,
                    note = (string)null,
                };
            }

            if (connected is PressureFitting || connected is PressureAppurtenance)
            {
                var part = (PressurePart)connected;
                string partKind = connected is PressureFitting ? "fitting" : "appurtenance";
                Point3d oldPosition = part.Position;
                // newBoundary.Z minus oldBoundary.Z equals deltaZ, so the part is shown moved by
                // the same amount as the span.
                var newPosition = new Point3d(oldPosition.X, oldPosition.Y, oldPosition.Z + (newBoundary.Z - oldBoundary.Z));
                return new
                {
                    endpoint = endpointLabel,
                    disposition = partKind,
                    connectedHandle = CommandResult.hui(part.ObjectId),
                    connectedName = PartName(part),
                    oldPosition = ToJsonPoint(oldPosition),
                    newPosition = ToJsonPoint(newPosition),
                    note = "This " + partKind +
                           " sits directly at the span boundary — it will be moved WITH the span (its Location has no separate 'far' end) to avoid a disconnected joint. Any pipe beyond it is outside this tool's scope: it was NOT walked or checked for a new slope/bend. Re-run with that next pipe appended to pipeHandles if it also needs to be analyzed.",
                };
            }

            // ShiftConnectedPart has no branch for other types, so reporting them as left unmoved
            // matches what a real run does.
            return new
            {
                endpoint = endpointLabel,
                disposition = "unrecognized:" + connected.GetType().Name,
                connectedHandle = CommandResult.hui(connected.ObjectId),
                note = "Connected object type is not a PressurePipe/PressureFitting/PressureAppurtenance recognized by this tool. It will be LEFT UNMOVED — this may leave a disconnected joint at this boundary. Verify manually.",
            };
        }

        /// <summary>
        /// Applies the move that DescribeBoundary reports. For a connected pipe, only the endpoint
        /// nearer the old boundary is raised or lowered, which tilts that pipe; a fitting or
        /// appurtenance moves as a whole; open ends and other types are left alone. Unlike
        /// DescribeBoundary, a failure to open the connected object is not caught here and reaches
        /// AdjustPipeSpan's catch.
        /// </summary>
        private static void ShiftConnectedPart(Transaction transaction, PressurePartConnection connection, Point3d boundary, double deltaZ)
        {
            bool isOpen = true;
            try
            {
                isOpen = connection == null || connection.Open;
            }
            catch
            {
                // ignore
            }

            if (isOpen)
            {
                return;
            }

            ObjectId connectedId = ObjectId.Null;
            try
            {
                connectedId = connection.ConnectedId;
            }
            catch
            {
                // ignore
            }

            if (connectedId.IsNull || !connectedId.IsValid)
            {
                return;
            }

            DBObject connected = transaction.GetObject(connectedId, OpenMode.ForRead);
            var connectedPipe = connected as PressurePipe;
            if (connectedPipe != null)
            {
                // Ties go to the start point, which matches the rule DescribeBoundary uses to pick
                // the far end.
                bool startIsNear = connectedPipe.StartPoint.DistanceTo(boundary) <= connectedPipe.EndPoint.DistanceTo(boundary);
                var writablePipe = (PressurePipe)transaction.GetObject(connectedId, OpenMode.ForWrite);
                if (startIsNear)
                {
                    Point3d start = writablePipe.StartPoint;
                    writablePipe.StartPoint = new Point3d(start.X, start.Y, start.Z + deltaZ);
                }
                else
                {
                    Point3d end = writablePipe.EndPoint;
                    writablePipe.EndPoint = new Point3d(end.X, end.Y, end.Z + deltaZ);
                }

                return;
            }

            if (connected is PressureFitting || connected is PressureAppurtenance)
            {
                var part = (PressurePart)transaction.GetObject(connectedId, OpenMode.ForWrite);
                Point3d position = part.Position;
                part.Position = new Point3d(position.X, position.Y, position.Z + deltaZ);
            }
        }

        /// <summary>
        /// Compares the four endpoint pairings and returns the closest one. FromStart is true when
        /// the first pipe's start is used, and FromEnd when the second pipe's start is used.
        /// OrderBy is stable, so on equal distances the pairing listed earlier wins, beginning with
        /// start-to-start.
        /// </summary>
        private static (bool FromStart, bool FromEnd, double DistanceMeters) FindNearestEnds(PressurePipe first, PressurePipe second)
        {
            IEnumerable<(bool FromStart, bool FromEnd, double DistanceMeters)> candidates = new[]
            {
                (FromStart: true, FromEnd: true, first.StartPoint.DistanceTo(second.StartPoint)),
                (FromStart: true, FromEnd: false, first.StartPoint.DistanceTo(second.EndPoint)),
                (FromStart: false, FromEnd: true, first.EndPoint.DistanceTo(second.StartPoint)),
                (FromStart: false, FromEnd: false, first.EndPoint.DistanceTo(second.EndPoint)),
            };
            (bool FromStart, bool FromEnd, double DistanceMeters) best =
                candidates.OrderBy(candidate => candidate.DistanceMeters).First();
            return (best.FromStart, best.FromEnd, best.DistanceMeters);
        }

        /// <summary>
        /// Returns rise over horizontal run from origin to target as a percentage; for example, dz
        /// -0.5 over a run of 10 gives -5. Returns null when the run is under 1e-9, which means a
        /// vertical or zero-length segment.
        /// </summary>
        private static double? SlopePercent(Point3d origin, Point3d target)
        {
            double dx = target.X - origin.X;
            double dy = target.Y - origin.Y;
            double dz = target.Z - origin.Z;
            double run = Math.Sqrt((dx * dx) + (dy * dy));
            if (run < 1e-9)
            {
                return null;
            }

            return (dz / run) * 100.0;
        }

        /// <summary>
        /// Returns the angle at vertex between the directions to the old and new points, converted
        /// from radians to degrees, so it lies between 0 and 180. Returns 0 when either direction
        /// has no length.
        /// </summary>
        private static double BendAngleDegrees(Point3d vertex, Point3d oldPoint, Point3d newPoint)
        {
            var toOld = oldPoint - vertex;
            var toNew = newPoint - vertex;
            if (toOld.Length < 1e-9 || toNew.Length < 1e-9)
            {
                return 0.0;
            }

            return toOld.GetAngleTo(toNew) * 180.0 / Math.PI;
        }

        private static object SampleSurface(
            TinSurface surface,
            string location,
            double x,
            double y,
            double newZ,
            double oldZ,
            PressurePipe pipe)
        {
            // Any exception from the elevation lookup produces an entry that holds the error
            // instead of elevations and cover.
            double surfaceZ = double.NaN;
            string error = null;
            try
            {
                surfaceZ = surface.FindElevationAtXY(x, y);
            }
            catch (Exception sampleError)
            {
                error = sampleError.Message;
            }

            if (error != null)
            {
                return new
                {
                    handle = CommandResult.hui(pipe.ObjectId),
                    point = location,
                    x = x,
                    y = y,
                    error = error,
                };
            }

            // Cover is surface elevation minus pipe elevation. For example, a surface at 100, oldZ
            // 98.5 and deltaZ -0.3 give an oldCover of 1.5 and a newCover of 1.8.
            return new
            {
                handle = CommandResult.hui(pipe.ObjectId),
                point = location,
                x = x,
                y = y,
                oldZ = oldZ,
                newZ = newZ,
                existingSurfaceZ = surfaceZ,
                oldCover = surfaceZ - oldZ,
                newCover = surfaceZ - newZ,
            };
        }

        /// <summary>
        /// Coordinates are written at full precision, with no rounding.
        /// </summary>
        private static object ToJsonPoint(Point3d point) => new
        {
            x = point.X, y = point.Y, z = point.Z,
        };

        /// <summary>
        /// Returns null when reading the name throws, so a report can still be built.
        /// </summary>
        private static string PartName(PressurePart part)
        {
            try
            {
                return part.Name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The failure JSON carries a single error string with success set to false.
        /// </summary>
        private static string Fail(string message) => JsonConvert.SerializeObject(new
        {
            success = false, error = message,
        });
    }
}
