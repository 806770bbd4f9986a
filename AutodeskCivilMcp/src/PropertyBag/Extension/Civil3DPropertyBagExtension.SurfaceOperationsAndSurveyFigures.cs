/*
 * Turns Civil 3D surface operations into dictionaries of plain values, reads single keys back from
 * those dictionaries, and registers a property schema for survey figures.
 * AddOperationSpecificProperties tests an operation against a chain of concrete operation types
 * and writes only the keys for the type that matches, so different operations yield different key
 * sets. Points become double arrays, enums and GUIDs become strings, and point collections become
 * arrays of arrays. ExtractConditionalOperationProperty reads one of these keys and returns null
 * whenever it was not written. The survey figure schema names the feature line schema as its
 * parent, adds an area field and is registered with a lookup of SurveyFigure entities in a
 * database.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension
{
	public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
	{
		/// <summary>
		/// Adds keys to the caller's operationInfo instead of returning a new dictionary, so keys
		/// already present stay and same-named keys are overwritten. The tests form an else-if
		/// chain, so at most one branch runs, and an operation of an unlisted type adds nothing and
		/// raises no error.
		/// </summary>
		private void AddOperationSpecificProperties(SurfaceOperation operation, Dictionary<string, object> operationInfo)
		{
			// An exception from reading any operation property ends the method early but is only
			// logged. Keys written before the failing property stay in operationInfo, so a caller
			// may see a partial set.
			try
			{
				if (operation is SurfaceOperationAddTinVertex addTinVertex)
				{
					// The full 3D point is kept as [X, Y, Z]; a vertex at (100, 250, 12.5) becomes
					// [100.0, 250.0, 12.5].
					operationInfo["location"] = new double[]
					{
						addTinVertex.Location.X,
						addTinVertex.Location.Y,
						addTinVertex.Location.Z
					};
				}
				else if (operation is SurfaceOperationAddPointFile addPointFile)
				{
					operationInfo["pointFileName"] = addPointFile.PointFileName;
					// When no file format is attached, the key is still written, with a null
					// value.
					operationInfo["fileFormat"] = addPointFile.FileFormat?.Name;
					operationInfo["useAdjustedElevation"] = addPointFile.UseAdjustedElevation;
					operationInfo["shouldTransformPointCoordinates"] = addPointFile.ShouldTransformPointCoordinates;
					operationInfo["shouldExpandCoordinateData"] = addPointFile.ShouldExpandCoordinateData;
				}
				else if (operation is SurfaceOperationAddPointGroup addPointGroup)
				{
					// The ObjectId is stored as-is rather than converted to text, unlike the GUIDs
					// in the survey query branch.
					operationInfo["pointGroupId"] = addPointGroup.PointGroupId;
				}
				else if (operation is SurfaceOperationAddDEMFile addDEMFile)
				{
					operationInfo["demFileName"] = addDEMFile.DEMFileName;
					operationInfo["coordinateSystemCode"] = addDEMFile.CoordinateSystemCode;
					operationInfo["fileSize"] = addDEMFile.FileSize;
					operationInfo["useCustomNullElevation"] = addDEMFile.UseCustomNullElevation;
					operationInfo["customeNullElevation"] = addDEMFile.CustomeNullElevation;
				}
				else if (operation is SurfaceOperationAddBreakline addBreakline)
				{
					operationInfo["description"] = addBreakline.Description;
					operationInfo["breaklineCount"] = addBreakline.Count;
					// Enum values go through ToString, so consumers see the member name rather
					// than its number.
					operationInfo["breaklineType"] = addBreakline.BreaklineType.ToString();
					operationInfo["midOrdinateDistance"] = addBreakline.MidOrdinateDistance;
					operationInfo["maxDistance"] = addBreakline.MaximumDistance;
					operationInfo["weedingDistance"] = addBreakline.WeedingDistance;
					operationInfo["weedingAngle"] = addBreakline.WeedingAngle;
				}
				else if (operation is SurfaceOperationAddBoundary addBoundary)
				{
					operationInfo["name"] = addBoundary.Name;
					operationInfo["boundaryType"] = addBoundary.BoundaryType.ToString();
					operationInfo["boundaryCount"] = addBoundary.Count;
					operationInfo["isTrimmed"] = addBoundary.IsTrimmed;
					operationInfo["midOrdinateDistance"] = addBoundary.MidOrdinateDistance;
				}
				else if (operation is SurfaceOperationAddDrawingObject addDrawingObject)
				{
					operationInfo["description"] = addDrawingObject.Description;
					operationInfo["objectType"] = addDrawingObject.ObjectType.ToString();
					operationInfo["maintainEdge"] = addDrawingObject.MaintainEdge;
				}
				else if (operation is SurfaceOperationModifyTinVertexElevation modifyTinVertexElevation)
				{
					operationInfo["newElevation"] = modifyTinVertexElevation.NewElevation;
					// Only X and Y are kept for this location; the elevation is reported
					// separately under newElevation.
					operationInfo["location"] = new double[]
					{
						modifyTinVertexElevation.Location.X,
						modifyTinVertexElevation.Location.Y
					};
				}
				else if (operation is SurfaceOperationDeleteTinVertex deleteTinVertex)
				{
					operationInfo["location"] = new double[]
					{
						deleteTinVertex.Location.X,
						deleteTinVertex.Location.Y
					};
				}
				else if (operation is SurfaceOperationSmooth smooth)
				{
					operationInfo["smoothMethod"] = smooth.SurfaceSmoothMethod.ToString();
					// This is null when there is no output point collection, and otherwise its
					// count.
					operationInfo["outputPointCount"] = smooth.OutPutPoints?.Count;
				}
				else if (operation is SurfaceOperationSimplify simplify)
				{
					// This is null when SimplifyOptions is null, and otherwise the name of the
					// simplify method.
					operationInfo["simplifyOptions"] = simplify.SimplifyOptions?.SimplifyMethod.ToString();
					operationInfo["removedPointCount"] = simplify.CountOfRemovedPoints;
				}
				else if (operation is SurfaceOperationPasteSurface pasteSurface)
				{
					operationInfo["surfaceId"] = pasteSurface.SurfaceId;
				}
				else if (operation is SurfaceOperationRaise raise)
				{
					operationInfo["deltaElevation"] = raise.DeltaElevation;
				}
				else if (operation is SurfaceOperationAddLine addLine)
				{
					operationInfo["startLocation"] = new double[]
					{
						addLine.StartLocation.X,
						addLine.StartLocation.Y
					};
					operationInfo["endLocation"] = new double[]
					{
						addLine.EndLocation.X,
						addLine.EndLocation.Y
					};
				}
				else if (operation is SurfaceOperationDeleteLine deleteLine)
				{
					operationInfo["midLocation"] = new double[]
					{
						deleteLine.MidLocation.X,
						deleteLine.MidLocation.Y
					};
				}
				else if (operation is SurfaceOperationSwapEdge swapEdge)
				{
					operationInfo["midLocation"] = new double[]
					{
						swapEdge.MidLocation.X,
						swapEdge.MidLocation.Y
					};
				}
				else if (operation is SurfaceOperationMoveTinVertex moveTinVertex)
				{
					// Both the original and the new vertex positions are recorded in 2D only.
					operationInfo["originalLocation"] = new double[]
					{
						moveTinVertex.OriginalLocation.X,
						moveTinVertex.OriginalLocation.Y
					};
					operationInfo["newLocation"] = new double[]
					{
						moveTinVertex.NewLocation.X,
						moveTinVertex.NewLocation.Y
					};
				}
				else if (operation is SurfaceOperationAddTinMultipleVertices addTinMultiple)
				{
					// A null collection is reported as an empty array instead of a missing key or
					// null, so readers of "locations" always get an array for this operation type.
					if (addTinMultiple.Locations != null)
					{
						var locationArrays = new List<object>();
						// Cast<Point3d> unboxes each element. An element of another type throws
						// InvalidCastException, which the outer catch logs, and "locations" is
						// then not written, because the assignment comes after the loop.
						foreach (Point3d point in addTinMultiple.Locations.Cast<Point3d>())
						{
							locationArrays.Add(new double[]
							{
								point.X,
								point.Y,
								point.Z
							});
						}
						// The result is an object[] whose elements are double[] triples, one per
						// vertex, in the collection's order.
						operationInfo["locations"] = locationArrays.ToArray();
					}
					else
					{
						operationInfo["locations"] = new Array[0];
					}
				}
				else if (operation is SurfaceOperationMinimizeFlatAreas minimizeFlatAreas)
				{
					// An anonymous object groups the four option flags under one key instead of
					// four flat keys.
					operationInfo["minimizeOptions"] = new
					{
						fillGaps = minimizeFlatAreas.MinimizeFlatAreaOptions.FillGaps,
						swapEdges = minimizeFlatAreas.MinimizeFlatAreaOptions.SwapEdges,
						addPointsToEdges = minimizeFlatAreas.MinimizeFlatAreaOptions.AddPointsToEdges,
						addPointsToTriangles = minimizeFlatAreas.MinimizeFlatAreaOptions.AddPointsToTriangles
					};
					operationInfo["addedPointCount"] = minimizeFlatAreas.CountOfAddedPoints;
					operationInfo["removedPointCount"] = minimizeFlatAreas.CountOfRemovedPoints;
				}
				else if (operation is SurfaceOperationAddContour addContour)
				{
					operationInfo["description"] = addContour.Description;
					operationInfo["summary"] = addContour.Summary;
					operationInfo["midOrdinateDistance"] = addContour.MidOrdinateDistance;
					operationInfo["maxDistance"] = addContour.MaximumDistance;
					operationInfo["weedingDistance"] = addContour.WeedingDistance;
					operationInfo["weedingAngle"] = addContour.WeedingAngle;
				}
				else if (operation is SurfaceOperationDeleteMultipleTinVertices deleteMultipleTin)
				{
					if (deleteMultipleTin.Locations != null)
					{
						var locationArrays = new List<object>();
						// These locations are 2D, so each becomes [X, Y].
						foreach (Point2d point in deleteMultipleTin.Locations.Cast<Point2d>())
						{
							locationArrays.Add(new double[]
							{
								point.X,
								point.Y
							});
						}
						operationInfo["locations"] = locationArrays.ToArray();
					}
					else
					{
						operationInfo["locations"] = new Array[0];
					}
				}
				else if (operation is SurfaceOperationDeleteMultipleLines deleteMultipleLines)
				{
					if (deleteMultipleLines.MidLocations != null)
					{
						var locationArrays = new List<object>();
						foreach (Point2d point in deleteMultipleLines.MidLocations.Cast<Point2d>())
						{
							locationArrays.Add(new double[]
							{
								point.X,
								point.Y
							});
						}
						operationInfo["midLocations"] = locationArrays.ToArray();
					}
					else
					{
						operationInfo["midLocations"] = new Array[0];
					}
				}
				else if (operation is SurfaceOperationModifyMultipleTinVerticesElevation modifyMultipleTin)
				{
					operationInfo["elevation"] = modifyMultipleTin.Elevation;
					operationInfo["isDeltaElevation"] = modifyMultipleTin.IsDeltaElevation;
					if (modifyMultipleTin.Locations != null)
					{
						var locationArrays = new List<object>();
						foreach (Point2d point in modifyMultipleTin.Locations.Cast<Point2d>())
						{
							locationArrays.Add(new double[]
							{
								point.X,
								point.Y
							});
						}
						operationInfo["locations"] = locationArrays.ToArray();
					}
					else
					{
						operationInfo["locations"] = new Array[0];
					}
				}
				else if (operation is SurfaceOperationAddGridPoint addGridPoint)
				{
					// Grid positions are stored column first, then row, as doubles: column 3, row
					// 7 becomes [3.0, 7.0].
					operationInfo["gridLocation"] = new double[]
					{
						addGridPoint.Location.ColumnIndex,
						addGridPoint.Location.RowIndex
					};
					operationInfo["elevation"] = addGridPoint.Elevation;
				}
				else if (operation is SurfaceOperationDeleteGridPoint deleteGridPoint)
				{
					operationInfo["gridLocation"] = new double[]
					{
						deleteGridPoint.Location.ColumnIndex,
						deleteGridPoint.Location.RowIndex
					};
				}
				else if (operation is SurfaceOperationModifyGridPointElevation modifyGridPoint)
				{
					operationInfo["gridLocation"] = new double[]
					{
						modifyGridPoint.Location.ColumnIndex,
						modifyGridPoint.Location.RowIndex
					};
					operationInfo["newElevation"] = modifyGridPoint.NewElevation;
				}
				else if (operation is SurfaceOperationModifyMultipleGridPointsElevation modifyMultipleGrid)
				{
					if (modifyMultipleGrid.Locations != null)
					{
						var gridArrays = new List<object>();
						// GridLocation elements are enumerated directly, without the Cast used for
						// the point collections.
						foreach (GridLocation location in modifyMultipleGrid.Locations)
						{
							gridArrays.Add(new double[]
							{
								location.ColumnIndex,
								location.RowIndex
							});
						}
						operationInfo["gridLocations"] = gridArrays.ToArray();
					}
					else
					{
						operationInfo["gridLocations"] = new Array[0];
					}
					// Elevation and the delta flag are written after the locations, whether or not
					// Locations was null.
					operationInfo["elevation"] = modifyMultipleGrid.Elevation;
					operationInfo["isDeltaElevation"] = modifyMultipleGrid.IsDeltaElevation;
				}
				else if (operation is SurfaceOperationDeleteMultipleGridPoints deleteMultipleGrid)
				{
					if (deleteMultipleGrid.Locations != null)
					{
						var gridArrays = new List<object>();
						foreach (GridLocation location in deleteMultipleGrid.Locations)
						{
							gridArrays.Add(new double[]
							{
								location.ColumnIndex,
								location.RowIndex
							});
						}
						operationInfo["gridLocations"] = gridArrays.ToArray();
					}
					else
					{
						operationInfo["gridLocations"] = new Array[0];
					}
				}
				else if (operation is SurfaceOperationAddTinFile addTinFile)
				{
					operationInfo["tinFileName"] = addTinFile.TinFileName;
					operationInfo["fileSize"] = addTinFile.FileSize;
				}
				else if (operation is SurfaceOperationAddXmlFile addXmlFile)
				{
					operationInfo["xmlFileName"] = addXmlFile.XmlFileName;
				}
				else if (operation is SurfaceOperationAddImxFile addImxFile)
				{
					operationInfo["imxFileName"] = addImxFile.ImxFileName;
					operationInfo["surfaceName"] = addImxFile.SurfaceName;
					operationInfo["query"] = addImxFile.Query;
					operationInfo["gitHash"] = addImxFile.GitHash;
					operationInfo["doCoordinateConversion"] = addImxFile.DoCoordinateConversion;
					operationInfo["fileSize"] = addImxFile.FileSize;
				}
				else if (operation is SurfaceOperationTransformBy transformBy)
				{
					operationInfo["transformType"] = transformBy.TransformType.ToString();
					// The matrix is kept only as its ToString text, not as numeric elements.
					operationInfo["transformMatrix"] = transformBy.TransformMatrix.ToString();
				}
				else if (operation is SurfaceOperationCreatedFromCorridor createdFromCorridor)
				{
					operationInfo["corridorId"] = createdFromCorridor.CorridorId;
					operationInfo["corridorSurfaceName"] = createdFromCorridor.CorridorSurfaceName;
				}
				else if (operation is SurfaceOperationCreateByCropping cropping)
				{
					operationInfo["sourceFileName"] = cropping.SourceFileName;
					// Unlike the multi-location branches, a null boundary leaves the
					// croppedBoundary key absent rather than writing an empty array.
					// sourceFileName is written either way.
					if (cropping.CroppedBoundary != null)
					{
						// Extract cropped boundary points
						var boundaryPoints = new List<object>();
						foreach (Point3d point in cropping.CroppedBoundary.Cast<Point3d>())
						{
							boundaryPoints.Add(new double[]
							{
								point.X,
								point.Y,
								point.Z
							});
						}
						operationInfo["croppedBoundary"] = boundaryPoints.ToArray();
					}
				}
				else if (operation is SurfaceOperationAddSurveyQuery addSurveyQuery)
				{
					// The GUIDs are converted to strings.
					operationInfo["projectGuid"] = addSurveyQuery.ProjectGuid.ToString();
					operationInfo["projectName"] = addSurveyQuery.ProjectName;
					operationInfo["queryGuid"] = addSurveyQuery.QueryGuid.ToString();
					operationInfo["queryName"] = addSurveyQuery.QueryName;
					operationInfo["description"] = addSurveyQuery.Description;
					operationInfo["surveyQueryType"] = addSurveyQuery.SurveyQueryType.ToString();
				}
				else if (operation is SurfaceOperationAddBreaklineFromFile addBreaklineFromFile)
				{
					operationInfo["description"] = addBreaklineFromFile.Description;
					operationInfo["breaklineFileName"] = addBreaklineFromFile.BreaklineFileName;
				}
			}
			catch (Exception ex)
			{
				// The message goes only to the console and the exception is not rethrown, so the
				// caller cannot tell that the dictionary is incomplete.
				System.Console.WriteLine($"Error adding operation-specific properties for {operation.GetType().Name}: {ex.Message}");
			}
		}

		/// <summary>
		/// Returns the value stored under propertyName in a dictionary built by
		/// AddOperationSpecificProperties. It returns null when dict is not a Dictionary&lt;string,
		/// object&gt; or the key is missing. A stored null and an absent key look the same: for
		/// example, "deltaElevation" yields a number only for raise operations and null for every
		/// other operation type.
		/// </summary>
		private object ExtractConditionalOperationProperty(object dict, string propertyName)
		{
			if (dict is not Dictionary<string, object> operationInfo)
			{
				return null;
			}

			try
			{
				// A null propertyName makes TryGetValue throw ArgumentNullException, which lands
				// in the catch below and yields null.
				return operationInfo.TryGetValue(propertyName, out var value) ? value : null;
			}
			catch (Exception ex)
			{
				System.Console.WriteLine($"Error extracting conditional operation property {propertyName}: {ex.Message}");
				return null;
			}
		}

		/// <summary>
		/// Builds the survey figure schema with "civil3d_featureline" named as its parent and a
		/// numeric area field read from SurveyFigure.Area. The schema is then registered under
		/// "civil3d_surveyfigure".
		/// </summary>
		private void RegisterSurveyFigureSchema()
		{
			var schema = JsonSchemaBuilder.Create<SurveyFigure>()
				.WithDescription("Civil3D survey figure connecting survey points")
				.WithCategory("Civil3D_Entities")
				.InheritsFrom("civil3d_featureline") // SurveyFigure inherits from FeatureLine
				.AddField<SurveyFigure>("area", "number", obj => obj.Area)
				.Build();

			// The lambda defers the entity lookup until it is called with a database, so no
			// entities are read during registration.
			schema.Register("civil3d_surveyfigure", (db) => GetEntitiesOfType<SurveyFigure>(db));
		}
	}
}
