/*
 * Reads the Civil 3D style collections of a drawing and returns the style names as dictionaries
 * that map a category heading to a list of names. GetLabelStyles merges five private helpers, one
 * each for alignment, surface, pipe network, parcel and profile label styles. GetLabelsForType
 * runs just one of those helpers, chosen from a free-text type name. GetAvailableStyles walks
 * object styles (not label styles) in the same way. Every lookup opens its ObjectId for read
 * through the caller's Transaction, so that transaction must stay open for the whole call, and
 * nothing in the drawing is changed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using System.Collections.Generic;

namespace Autodesk.Civil.Mcp.PropertyExtractors
{
    /// <summary>
    /// Extracts label style and object style names from Civil 3D documents
    /// </summary>
    public static class Civil3DLabelExtractor
    {
        /// <summary>
        /// Gets label styles from the Civil document styles
        /// </summary>
        public static Dictionary<string, List<string>> GetLabelStyles(Document doc, Transaction trans)
        {
            // The CivilDocument is resolved from the AutoCAD document's database once here and
            // passed to every helper, so all five categories are read from the same drawing.
            CivilDocument civilDoc = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(doc.Database);
            // The combined result is built with Dictionary.Add, which throws on a repeated key.
            // The merge works only because each helper's keys start with a different word
            // ("Alignment", "Surface", "Pipe", "Parcel", "Profile").
            Dictionary<string, List<string>> labels = new Dictionary<string, List<string>>();

            // Get alignment label styles
            var alignmentLabels = GetAlignmentLabelStyles(civilDoc, trans);
            // Each helper returns a fresh dictionary, and its entries are copied key by key. The
            // List<string> objects themselves are shared with the helper's result, not cloned.
            foreach (var label in alignmentLabels)
            {
                labels.Add(label.Key, label.Value);
            }

            // Get surface label styles
            var surfaceLabels = GetSurfaceLabelStyles(civilDoc, trans);
            // Surface keys all begin with "Surface", so none can clash with the alignment keys
            // already added.
            foreach (var label in surfaceLabels)
            {
                labels.Add(label.Key, label.Value);
            }

            // Get pipe network label styles
            var pipeNetworkLabels = GetPipeNetworkLabelStyles(civilDoc, trans);
            // The pipe network helper also contributes structure label styles, under "Pipe Network
            // Structure Label Styles".
            foreach (var label in pipeNetworkLabels)
            {
                labels.Add(label.Key, label.Value);
            }

            // Get parcel label styles
            var parcelLabels = GetParcelLabelStyles(civilDoc, trans);
            // Parcel keys are "Parcel Line", "Parcel Curve" and "Parcel Area" label styles, none
            // of which are used by any other helper.
            foreach (var label in parcelLabels)
            {
                labels.Add(label.Key, label.Value);
            }

            // Get profile label styles
            var profileLabels = GetProfileLabelStyles(civilDoc, trans);
            // Profile is merged last. A new helper whose key matched an existing "Profile ..." key
            // would make this Add throw and abort the whole call.
            foreach (var label in profileLabels)
            {
                labels.Add(label.Key, label.Value);
            }

            // The result always holds 26 keys: 9 alignment, 4 surface, 4 pipe network, 3 parcel
            // and 6 profile. A drawing with no styles in a category still yields that key with an
            // empty list.
            return labels;
        }

        /// <summary>
        /// Gets profile label styles
        /// </summary>
        private static Dictionary<string, List<string>> GetProfileLabelStyles(CivilDocument civilDoc, Transaction trans)
        {
            // Builds six profile categories. Each one follows the same pattern: iterate the
            // ObjectId collection, open each id read-only, keep the Name if the object casts to
            // LabelStyle, then add the list under a fixed heading.
            Dictionary<string, List<string>> labels = new Dictionary<string, List<string>>();

            // Profile Major Station label styles
            List<string> profileMajorStationLabels = new List<string>();
            // Iterating the collection yields ObjectIds only. Each style object is opened through
            // the transaction in the loop body, which is why an active transaction is required.
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.ProfileLabelStyles.MajorStationLabelStyles)
            {
                // The `as` cast yields null, instead of throwing, when the opened object isn't a
                // LabelStyle.
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                // Ids whose object is not a LabelStyle are dropped silently. A collection of 5 ids
                // where 1 fails the cast therefore yields 4 names.
                if (labelStyle != null)
                {
                    profileMajorStationLabels.Add(labelStyle.Name);
                }
            }
            // The key is added even when the list is empty, so callers can rely on the heading
            // being present.
            labels.Add("Profile Major Station Label Styles", profileMajorStationLabels);

            // Profile Minor Station label styles
            List<string> profileMinorStationLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.ProfileLabelStyles.MinorStationLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    profileMinorStationLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Profile Minor Station Label Styles", profileMinorStationLabels);

            // Profile Geometry Point label styles
            List<string> profileGeometryPointLabels = new List<string>();
            // This reads the HorizontalGeometryPointLabelStyles collection, which is why the
            // heading below names horizontal geometry points rather than plain geometry points.
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.ProfileLabelStyles.HorizontalGeometryPointLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    profileGeometryPointLabels.Add(labelStyle.Name);
                }
            }
            // This heading differs from the variable name and the section comment above; consumers
            // see only the key string.
            labels.Add("Profile Horizontal Geometry Point Label Styles", profileGeometryPointLabels);

            // Profile Line label styles
            List<string> profileLineLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.ProfileLabelStyles.LineLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    profileLineLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Profile Line Label Styles", profileLineLabels);

            // Profile Curve label styles
            List<string> profileCurveLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.ProfileLabelStyles.CurveLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    profileCurveLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Profile Curve Label Styles", profileCurveLabels);  
            
            // Grade Break label styles
            List<string> gradeBreakLabels = new List<string>();
            // Grade break styles are the sixth and last profile category. Their heading "Profile
            // Grade Break Label Styles" adds the "Profile" prefix, which the source collection
            // name does not carry.
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.ProfileLabelStyles.GradeBreakLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    gradeBreakLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Profile Grade Break Label Styles", gradeBreakLabels);

            // Returned to either GetLabelStyles or GetLabelsForType; neither one modifies the
            // lists afterward.
            return labels;
        }

        /// <summary>
        /// Gets alignment label styles
        /// </summary>
        private static Dictionary<string, List<string>> GetAlignmentLabelStyles(CivilDocument civilDoc, Transaction trans)
        {
            // Collects nine alignment label categories using the same open-for-read, cast and
            // keep-the-name loop as the profile helper.
            Dictionary<string, List<string>> labels = new Dictionary<string, List<string>>();

            // Alignment Major Station label styles
            List<string> alignmentMajorStationLabels = new List<string>();
            // Major and minor station styles come from separate collections and land under
            // separate keys, so a style name can appear in both lists.
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.AlignmentLabelStyles.MajorStationLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    alignmentMajorStationLabels.Add(labelStyle.Name);
                }
            }
            // The heading strings are the only category identifiers in the output, so renaming one
            // changes what callers receive.
            labels.Add("Alignment Major Station Label Styles", alignmentMajorStationLabels);

            // Alignment Minor Station label styles
            List<string> alignmentMinorStationLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.AlignmentLabelStyles.MinorStationLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    alignmentMinorStationLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Alignment Minor Station Label Styles", alignmentMinorStationLabels);

            // Alignment Geometry Point label styles
            List<string> alignmentGeometryPointLabels = new List<string>();
            // Alignment geometry point styles come from GeometryPointLabelStyles. The profile
            // helper reads HorizontalGeometryPointLabelStyles instead.
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.AlignmentLabelStyles.GeometryPointLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    alignmentGeometryPointLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Alignment Geometry Point Label Styles", alignmentGeometryPointLabels);

            // Station Equation label styles
            List<string> stationEquationLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.AlignmentLabelStyles.StationEquationLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    stationEquationLabels.Add(labelStyle.Name);
                }
            }
            // Station equation headings keep the "Alignment" prefix even though the source
            // collection name lacks it, which keeps these keys distinct from other domains during
            // the merge.
            labels.Add("Alignment Station Equation Label Styles", stationEquationLabels);

            // Tangent Intersection label styles
            List<string> tangentIntersectionLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.AlignmentLabelStyles.TangentIntersectionLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    tangentIntersectionLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Alignment Tangent Intersection Label Styles", tangentIntersectionLabels);

            // Station Offset label styles
            List<string> stationOffsetLabels = new List<string>();
            // Station offset styles also get the "Alignment" prefix, under "Alignment Station
            // Offset Label Styles".
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.AlignmentLabelStyles.StationOffsetLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    stationOffsetLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Alignment Station Offset Label Styles", stationOffsetLabels);

            // Alignment Line label styles
            List<string> alignmentLineLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.AlignmentLabelStyles.LineLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    alignmentLineLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Alignment Line Label Styles", alignmentLineLabels);

            // Alignment Curve label styles
            List<string> alignmentCurveLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.AlignmentLabelStyles.CurveLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    alignmentCurveLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Alignment Curve Label Styles", alignmentCurveLabels);

            // Alignment Spiral label styles
            List<string> alignmentSpiralLabels = new List<string>();
            // Spiral styles exist only for alignments here. The profile and parcel helpers have no
            // spiral category.
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.AlignmentLabelStyles.SpiralLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    alignmentSpiralLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Alignment Spiral Label Styles", alignmentSpiralLabels);

            // Alignment Design Speed label styles
            List<string> designSpeedLabels = new List<string>();
            // Design speed is the ninth and final alignment category.
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.AlignmentLabelStyles.DesignSpeedLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    designSpeedLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Alignment Design Speed Label Styles", designSpeedLabels);

            // The nine alignment keys returned here are added first in GetLabelStyles.
            return labels;
        }

        /// <summary>
        /// Gets surface label styles
        /// </summary>
        private static Dictionary<string, List<string>> GetSurfaceLabelStyles(CivilDocument civilDoc, Transaction trans)
        {
            // Collects four surface label categories: contour, slope, spot elevation and
            // watershed.
            Dictionary<string, List<string>> labels = new Dictionary<string, List<string>>();

            // Surface Contour label styles
            List<string> contourLabels = new List<string>();
            // Each surface category reads its own collection under SurfaceLabelStyles. A style
            // that fails the LabelStyle cast is skipped, just as in the other helpers.
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.SurfaceLabelStyles.ContourLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    contourLabels.Add(labelStyle.Name);
                }
            }
            // Empty contour collections still produce the "Surface Contour Label Styles" key with
            // an empty list.
            labels.Add("Surface Contour Label Styles", contourLabels);

            // Surface Slope label styles
            List<string> slopeLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.SurfaceLabelStyles.SlopeLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    slopeLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Surface Slope Label Styles", slopeLabels);

            // Surface Spot Elevation label styles
            List<string> spotElevationLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.SurfaceLabelStyles.SpotElevationLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    spotElevationLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Surface Spot Elevation Label Styles", spotElevationLabels);

            // Surface Watershed label styles
            List<string> watershedLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.SurfaceLabelStyles.WatershedLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    watershedLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Surface Watershed Label Styles", watershedLabels);

            // All four surface keys are returned every time, whatever the drawing contains.
            return labels;
        }

        /// <summary>
        /// Gets label styles for a specific object type
        /// </summary>
        public static Dictionary<string, List<string>> GetLabelsForType(
            string objectType,
            CivilDocument civilDoc,
            Transaction trans)
        {
            // Matching ignores case and spaces: "Pipe Network", "pipe network" and "PIPENETWORK"
            // all become "pipenetwork". Other separators are not removed, so "pipe_network" falls
            // to the default. A null objectType throws before any lookup is made.
            switch (objectType.ToLower().Replace(" ", ""))
            {
                // Unlike GetLabelStyles, this method takes a CivilDocument that the caller has
                // already resolved, plus the caller's open transaction.
                case "alignment":
                    return GetAlignmentLabelStyles(civilDoc, trans);
                case "surface":
                    return GetSurfaceLabelStyles(civilDoc, trans);
                case "parcel":
                    return GetParcelLabelStyles(civilDoc, trans);
                // "pipenetwork" returns pipe plan/profile, cross section and cross profile styles,
                // along with structure label styles.
                case "pipenetwork":
                    return GetPipeNetworkLabelStyles(civilDoc, trans);
                case "profile":
                    return GetProfileLabelStyles(civilDoc, trans);
                // Unrecognised names such as "corridor" get an empty dictionary rather than an
                // exception, so callers cannot tell an unknown type from a domain with no
                // categories.
                default:
                    return new Dictionary<string, List<string>>();
            }
        }

        /// <summary>
        /// Gets parcel label styles
        /// </summary>
        private static Dictionary<string, List<string>> GetParcelLabelStyles(CivilDocument civilDoc, Transaction trans)
        {
            // Collects three parcel label categories: line, curve and area.
            var labels = new Dictionary<string, List<string>>();

            // Parcel Line label styles
            List<string> parcelLineLabels = new List<string>();
            // Parcel line styles come from ParcelLabelStyles.LineLabelStyles. Alignments and
            // profiles also have a LineLabelStyles collection, but each is a separate collection
            // with its own heading.
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.ParcelLabelStyles.LineLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    parcelLineLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Parcel Line Label Styles", parcelLineLabels);

            // Parcel Curve label styles
            List<string> parcelCurveLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.ParcelLabelStyles.CurveLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    parcelCurveLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Parcel Curve Label Styles", parcelCurveLabels);

            // Parcel Area label styles
            List<string> parcelAreaLabels = new List<string>();
            // Area label styles are specific to parcels and are read last for this domain.
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.ParcelLabelStyles.AreaLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    parcelAreaLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Parcel Area Label Styles", parcelAreaLabels);

            // Returns the three parcel keys, whose lists may be empty.
            return labels;
        }

        /// <summary>
        /// Gets pipe network label styles
        /// </summary>
        private static Dictionary<string, List<string>> GetPipeNetworkLabelStyles(CivilDocument civilDoc, Transaction trans)
        {
            // Collects pipe label styles from PipeLabelStyles and structure label styles from
            // StructureLabelStyles, both under the pipe network heading.
            var labels = new Dictionary<string, List<string>>();

            // Pipe Plan/Profile label styles
            List<string> pipePlanProfileLabels = new List<string>();
            // Plan/profile styles are listed under the heading "Pipe Plan/Profile Label Styles".
            // The slash is part of the key string.
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.PipeLabelStyles.PlanProfileLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    pipePlanProfileLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Pipe Plan/Profile Label Styles", pipePlanProfileLabels);

            // Pipe Cross Section label styles
            List<string> pipeCrossSectionLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.PipeLabelStyles.CrossSectionLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    pipeCrossSectionLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Pipe Cross Section Label Styles", pipeCrossSectionLabels);

            // Pipe Cross Profile label styles
            List<string> pipeCrossProfileLabels = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.PipeLabelStyles.CrossProfileLabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    pipeCrossProfileLabels.Add(labelStyle.Name);
                }
            }
            labels.Add("Pipe Cross Profile Label Styles", pipeCrossProfileLabels);

            // Structure label styles
            List<string> structureLabels = new List<string>();
            // Structure styles are read from a separate StructureLabelStyles.LabelStyles
            // collection but are still grouped with pipe styles here.
            foreach (ObjectId id in civilDoc.Styles.LabelStyles.StructureLabelStyles.LabelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                if (labelStyle != null)
                {
                    structureLabels.Add(labelStyle.Name);
                }
            }
            // This key starts with "Pipe Network" rather than "Structure", keeping all four keys
            // from this helper under the "Pipe" prefix.
            labels.Add("Pipe Network Structure Label Styles", structureLabels);

            // Four keys in total: three pipe categories and one structure category.
            return labels;
        }

        /// <summary>
        /// Gets available styles of each Civil 3D object type
        /// </summary>
        public static Dictionary<string, List<string>> GetAvailableStyles(Document doc, Transaction trans)
        {
            // Resolved the same way as in GetLabelStyles. The caller's transaction must belong to
            // this document's database for the ids to open.
            CivilDocument civilDoc = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(doc.Database);
            // Holds object style names for eight categories: alignment, corridor, surface,
            // assembly, parcel, pipe, structure and profile.
            Dictionary<string, List<string>> styles = new Dictionary<string, List<string>>();

            // Get alignment styles
            List<string> alignmentsStyles = new List<string>();
            // Object style collections sit directly under civilDoc.Styles, not under LabelStyles.
            foreach (ObjectId id in civilDoc.Styles.AlignmentStyles)
            {
                // Each category casts to its own style type, here AlignmentStyle. An object of any
                // other type yields null and is skipped.
                Autodesk.Civil.DatabaseServices.Styles.AlignmentStyle style = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.AlignmentStyle;
                if (style != null)
                {
                    alignmentsStyles.Add(style.Name);
                }
            }
            // As with label styles, the key is always added, so a drawing with no alignment styles
            // yields "Alignment Styles" with an empty list.
            styles.Add("Alignment Styles", alignmentsStyles);

            // Get corridor styles
            List<string> corridorsStyles = new List<string>();
            // Corridor styles appear only in this method. GetLabelsForType has no "corridor" case.
            foreach (ObjectId id in civilDoc.Styles.CorridorStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.CorridorStyle style = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.CorridorStyle;
                if (style != null)
                {
                    corridorsStyles.Add(style.Name);
                }
            }
            styles.Add("Corridor Styles", corridorsStyles);

            // Get surface styles
            List<string> surfacesStyles = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.SurfaceStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.SurfaceStyle style = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.SurfaceStyle;
                if (style != null)
                {
                    surfacesStyles.Add(style.Name);
                }
            }
            styles.Add("Surface Styles", surfacesStyles);

            // Get Assembly Styles
            List<string> assemblyStyles = new List<string>();
            // Assembly styles are cast to AssemblyStyle. There is no matching label-style helper
            // for assemblies.
            foreach (ObjectId id in civilDoc.Styles.AssemblyStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.AssemblyStyle style = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.AssemblyStyle;
                if (style != null)
                {
                    assemblyStyles.Add(style.Name);
                }
            }
            styles.Add("Assembly Styles", assemblyStyles);

            // Get Parcel Styles
            List<string> parcelStyles = new List<string>();
            foreach (ObjectId id in civilDoc.Styles.ParcelStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.ParcelStyle style = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.ParcelStyle;
                if (style != null)
                {
                    parcelStyles.Add(style.Name);
                }
            }
            styles.Add("Parcel Styles", parcelStyles);

            // Get Pipe Styles
            List<string> pipeStyles = new List<string>();
            // Pipe and structure object styles get separate keys here, whereas the label helper
            // groups them under the pipe network heading.
            foreach (ObjectId id in civilDoc.Styles.PipeStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.PipeStyle style = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.PipeStyle;
                if (style != null)
                {
                    pipeStyles.Add(style.Name);
                }
            }
            styles.Add("Pipe Styles", pipeStyles);

            // Get Structure Styles
            List<string> structureStyles = new List<string>();
            // Structure styles are cast to StructureStyle and listed under "Structure Styles".
            foreach (ObjectId id in civilDoc.Styles.StructureStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.StructureStyle style = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.StructureStyle;
                if (style != null)
                {
                    structureStyles.Add(style.Name);
                }
            }
            styles.Add("Structure Styles", structureStyles);

            // Get Profile Styles
            List<string> profileStyles = new List<string>();
            // Profile styles are added last, under the eighth key.
            foreach (ObjectId id in civilDoc.Styles.ProfileStyles)
            {
                Autodesk.Civil.DatabaseServices.Styles.ProfileStyle style = trans.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.ProfileStyle;
                if (style != null)
                {
                    profileStyles.Add(style.Name);
                }
            }
            styles.Add("Profile Styles", profileStyles);

            // The result always holds these eight keys, each possibly with an empty list. None of
            // them collides with a label-style heading, because every heading here ends in
            // "Styles" without "Label".
            return styles;
        }
    }
}
