/*
 * Reads one Civil 3D drawing object by its ObjectId and flattens its data into a string-to-string
 * dictionary of named rows, for a caller that knows the object's kind only as text.
 * GetObjectProperties normalizes that text, opens the object for read through the caller's
 * transaction, and hands it to one per-kind reader. The surface reader passes its own dictionary
 * to small Add helpers, which append rows to it. Collections become numbered keys such as "Profile
 * 2 Name", and alignment and profile geometry becomes a JSON string. The caller must keep the
 * transaction open for the whole call, because most related objects (labels, profiles, corridors,
 * structures, parcels) are opened through it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;
using System.Text.Json;

namespace Autodesk.Civil.Mcp.PropertyExtractors
{
    /// <summary>
    /// Stateless: each method builds and returns a dictionary or fills one it is given, and nothing
    /// is kept between calls. Numbers become text through ToString, so decimal separators and
    /// formatting follow the current culture.
    /// </summary>
    public static class Civil3DPropertyExtractor
    {
        /// <summary>
        /// Dispatches on objectType and returns the rows of the chosen reader. objectType must not
        /// be null, since ToLower is called on it. The result is empty when the text matches no
        /// case, or when the object behind objectId is not the type that case expects, because the
        /// as casts then yield null and no reader runs. civilDoc is used only by the alignment
        /// case, to scan the drawing's corridors.
        /// </summary>
        public static Dictionary<string, string> GetObjectProperties(
            ObjectId objectId,
            string objectType,
            CivilDocument civilDoc,
            Transaction trans)
        {
            var properties = new Dictionary<string, string>();
            
            // Lower-casing and removing spaces accepts several spellings: "Pipe Network",
            // "PipeNetwork" and "pipe network" all become "pipenetwork", and "Feature Line"
            // becomes "featureline". Other separators, such as "Cogo_Point" or "pipe-network",
            // match no case.
            switch (objectType.ToLower().Replace(" ", ""))
            {
                case "alignment":
                    // Each case opens its object for read only, so nothing here changes the
                    // drawing. The opened object belongs to trans and is valid only while that
                    // transaction is open.
                    var alignment = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Alignment;
                    if (alignment != null)
                    {
                        var alignmentProps = GetAlignmentProperties(alignment, trans, civilDoc);
                        // Copying with Add cannot hit a duplicate key, because properties starts
                        // empty and exactly one case runs per call.
                        foreach (var prop in alignmentProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
                    
                case "corridor":
                    var corridor = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Corridor;
                    if (corridor != null)
                    {
                        var corridorProps = GetCorridorProperties(corridor, trans);
                        foreach (var prop in corridorProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
                    
                case "surface":
                    var surface = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                    if (surface != null)
                    {
                        var surfaceProps = GetSurfaceProperties(surface, trans);
                        foreach (var prop in surfaceProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
                    
                case "assembly":
                    var assembly = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Assembly;
                    if (assembly != null)
                    {
                        var assemblyProps = GetAssemblyProperties(assembly, trans);
                        foreach (var prop in assemblyProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
                    
                case "subassembly":
                    var subassembly = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Subassembly;
                    if (subassembly != null)
                    {
                        var subassemblyProps = GetSubassemblyProperties(subassembly, trans);
                        foreach (var prop in subassemblyProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
                    
                case "site":
                    var site = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Site;
                    if (site != null)
                    {
                        var siteProps = GetSiteProperties(site, trans);
                        foreach (var prop in siteProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
                    
                case "parcel":
                    var parcel = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Parcel;
                    if (parcel != null)
                    {
                        var parcelProps = GetParcelProperties(parcel, trans);
                        foreach (var prop in parcelProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
                    
                case "profile":
                    var profile = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Profile;
                    if (profile != null)
                    {
                        var profileProps = GetProfileProperties(profile, trans);
                        foreach (var prop in profileProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
                    
                case "pipenetwork":
                    // The "pipenetwork" text is read as a Network, the object whose pipe and
                    // structure ids the network reader walks.
                    var pipeNetwork = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Network;
                    if (pipeNetwork != null)
                    {
                        var networkProps = GetPipeNetworkProperties(pipeNetwork, trans);
                        foreach (var prop in networkProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
                    
                case "pipe":
                    var pipe = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Pipe;
                    if (pipe != null)
                    {
                        var pipeProps = GetPipeProperties(pipe, trans);
                        foreach (var prop in pipeProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
                    
                case "structure":
                    var structure = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Structure;
                    if (structure != null)
                    {
                        var structureProps = GetStructureProperties(structure, trans);
                        foreach (var prop in structureProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
                    
                case "featureline":
                    var featureLine = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as FeatureLine;
                    if (featureLine != null)
                    {
                        var featureLineProps = GetFeatureLineProperties(featureLine, trans);
                        foreach (var prop in featureLineProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
                    
                case "cogopoint":
                    var cogoPoint = trans.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as CogoPoint;
                    if (cogoPoint != null)
                    {
                        var cogoPointProps = GetCogoPointProperties(cogoPoint, trans);
                        foreach (var prop in cogoPointProps)
                            properties.Add(prop.Key, prop.Value);
                    }
                    break;
            }

            // When no case matched or the cast failed, the dictionary is returned with zero
            // entries rather than null, so callers can always enumerate it.
            return properties;
        }

        /// <summary>
        /// Builds the largest row set: scalar alignment data, a JSON list of geometry entities, and
        /// then numbered rows for labels, label groups, design speeds, profiles, superelevation
        /// curves and critical stations. Last comes the list of corridors whose baselines follow
        /// this alignment. Dictionary.Add throws on a repeated key, so every row written inside a
        /// loop embeds its 1-based index to stay unique.
        /// </summary>
        private static Dictionary<string, string> GetAlignmentProperties(Alignment alignment, Transaction trans, CivilDocument civilDoc)
        {
            // "Superelevation Regions Count" is taken from the critical-stations collection, the
            // same collection that feeds the "Superelevation Region N" rows further down, so the
            // count matches those rows.
            var properties = new Dictionary<string, string>
            {
                { "Name", alignment.Name },
                { "Length", alignment.Length.ToString() },
                { "Description", alignment.Description },
                { "Style", alignment.StyleName },
                { "Layer", alignment.Layer },
                { "Start Station", alignment.StartingStation.ToString() },
                { "End Station", alignment.EndingStation.ToString() },
                { "Superelevation Type", alignment.SuperelevationType.ToString() },
                { "Superelevation Curves Count", alignment.SuperelevationCurves.Count.ToString() },
                { "Superelevation Regions Count", alignment.SuperelevationCriticalStations.Count.ToString() }
            };

            properties.Add("Geometry Entity Count", alignment.Entities.Count.ToString());

            var geometryEntities = new List<Dictionary<string, string>>();
            // Entities are walked by index in the order the Entities collection yields them. Each
            // entity becomes its own small dictionary rather than flat rows, so the geometry stays
            // grouped per entity.
            for (int i = 0; i < alignment.Entities.Count; i++)
            {
                AlignmentEntity entity = alignment.Entities[i];

                var entityDict = new Dictionary<string, string>
                {
                    { "Type", entity.EntityType.ToString() }
                };

                // Only arcs get a Radius row. An entity that is neither an arc, a line nor a
                // spiral keeps just its Type entry.
                if (entity is AlignmentArc arc)
                {
                    entityDict.Add("Radius", arc.Radius.ToString());
                    entityDict.Add("StartPoint", arc.StartPoint.ToString());
                    entityDict.Add("EndPoint", arc.EndPoint.ToString());
                }
                else if (entity is AlignmentLine line)
                {
                    entityDict.Add("StartPoint", line.StartPoint.ToString());
                    entityDict.Add("EndPoint", line.EndPoint.ToString());
                }
                else if (entity is AlignmentSpiral spiral)
                {
                    entityDict.Add("StartPoint", spiral.StartPoint.ToString());
                    entityDict.Add("EndPoint", spiral.EndPoint.ToString());
                }

                geometryEntities.Add(entityDict);
            }
            // The entity list is stored as one JSON string, for example
            // [{"Type":"...","StartPoint":"...","EndPoint":"..."}], so a caller must parse this
            // value to reach per-entity data. An alignment with no entities gives "[]".
            properties.Add("Geometry Entities", JsonSerializer.Serialize(geometryEntities));
            

            // --- Labels
            var labelIds = alignment.GetAlignmentLabelIds();
            // The count row records every id returned, including any whose object fails to open as
            // a Label below.
            properties.Add("Labels count", labelIds.Count.ToString());
            for (int i = 0; i < labelIds.Count; i++)
            {
                var label = trans.GetObject(labelIds[i], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Label;
                // A label id that does not open as a Label adds no rows but still uses up its
                // number. With three ids where the second fails, the keys are "Label 1 ..." and
                // "Label 3 ..." while "Labels count" says 3.
                if (label != null)
                {
                    properties.Add($"Label {i + 1} Name", label.Name);
                    properties.Add($"Label {i + 1} Type", label.LabelType.ToString());
                }
            }

            // --- Label Groups
            var labelGroupIds = alignment.GetAlignmentLabelGroupIds();
            properties.Add("Label Groups count", labelGroupIds.Count.ToString());
            for (int i = 0; i < labelGroupIds.Count; i++)
            {
                var labelGroup = trans.GetObject(labelGroupIds[i], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                if (labelGroup != null)
                {
                    // This row records only the .NET class name of whatever object the id opens
                    // to, not any settings of the group.
                    properties.Add($"Label Group {i + 1} Type", labelGroup.GetType().Name);
                }
            }

            // --- Design Speeds
            var designSpeeds = alignment.DesignSpeeds;
            properties.Add("Design Speeds Count", designSpeeds.Count.ToString());
            // Each design speed adds three rows, read straight from the item at index i of
            // DesignSpeeds. No lookup is needed, so there are no gaps in this numbering.
            for (int i = 0; i < designSpeeds.Count; i++)
            {
                var designSpeed = designSpeeds[i];

                properties.Add($"Design Speed {i + 1} Value", designSpeed.Value.ToString());
                properties.Add($"Design Speed {i + 1} Station", designSpeed.Station.ToString());
                properties.Add($"Design Speed {i + 1} Speed Number", designSpeed.SpeedNumber.ToString());
            }

            // --- Profiles
            var profileIds = alignment.GetProfileIds();
            properties.Add("Profiles Count", profileIds.Count.ToString());
            for (int i = 0; i < profileIds.Count; i++)
            {
                // Profiles that fail to open as a Profile are skipped the same way as labels,
                // which leaves gaps in the numbering while "Profiles Count" still counts them.
                var profile = trans.GetObject(profileIds[i], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Profile;
                if (profile != null)
                {
                    properties.Add($"Profile {i + 1} Name", profile.Name);
                    properties.Add($"Profile {i + 1} Description", profile.Description);
                    properties.Add($"Profile {i + 1} Style", profile.StyleName);
                    properties.Add($"Profile {i + 1} Layer", profile.Layer);
                }
            }

            // --- Superelevation Curves
            for (int i = 0; i < alignment.SuperelevationCurves.Count; i++)
            {
                // Curves are read by index from the same collection whose Count was written in the
                // opening block, so these rows match "Superelevation Curves Count".
                var superelevationCurve = alignment.SuperelevationCurves[i];

                properties.Add($"Superelevation Curve {i + 1} Name", superelevationCurve.Name);
                properties.Add($"Superelevation Curve {i + 1} Start Station", superelevationCurve.StartStation.ToString());
                properties.Add($"Superelevation Curve {i + 1} End Station", superelevationCurve.EndStation.ToString());
            }

            // --- Superelevation Regions
            for (int i = 0; i < alignment.SuperelevationCriticalStations.Count; i++)
            {
                var superelevationCriticalStation = alignment.SuperelevationCriticalStations[i];

                properties.Add($"Superelevation Region {i + 1} name", superelevationCriticalStation.SuperelevationCurveName.ToString());
                properties.Add($"Superelevation Region {i + 1} Station", superelevationCriticalStation.Station.ToString());
            }

            // --- Corridors Using This Alignment
            // This information is a read only property on the corridor.
            var corridorsUsingAlignment = new List<string>();
            // Every corridor in the document is opened and all of its baselines are checked. The
            // cost therefore grows with the total number of corridors and baselines in the
            // drawing, not with anything about this alignment.
            foreach (ObjectId corridorId in civilDoc.CorridorCollection)
            {
                Corridor currentCorridor = trans.GetObject(corridorId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Corridor;
                if (currentCorridor != null)
                {
                    foreach (Baseline baseline in currentCorridor.Baselines)
                    {
                        // Matching compares ObjectIds, so it does not depend on alignment names.
                        if (baseline.AlignmentId == alignment.Id)
                        {
                            corridorsUsingAlignment.Add(currentCorridor.Name);
                        }
                    }
                }
            }
            // A corridor with two baselines on this alignment adds its name twice, giving a value
            // such as "C1, C1, C2". When no corridor matches, the row still exists and holds an
            // empty string.
            properties.Add("Corridors Using Alignment", string.Join(", ", corridorsUsingAlignment));

            return properties;
        }

        /// <summary>
        /// Writes header rows, then for each baseline its regions (stations, frequencies,
        /// assembly), its name, stations and targets, and finally the corridor's slope patterns and
        /// surface names. Keys nest two indices, both starting at 1.
        /// </summary>
        private static Dictionary<string, string> GetCorridorProperties(Corridor corridor, Transaction trans)
        {
            var properties = new Dictionary<string, string>
            {
                { "Name", corridor.Name},
                { "Description", corridor.Description },
                { "BaselineCount", corridor.Baselines.Count.ToString() },
                { "Style", corridor.StyleName },
                { "Layer", corridor.Layer }
            };

            for (int i = 0; i < corridor.Baselines.Count; i++)
            {
                Autodesk.Civil.DatabaseServices.Baseline baseline = corridor.Baselines[i];

                for (int j = 0; j < baseline.BaselineRegions.Count; j++)
                {
                    BaselineRegion region = baseline.BaselineRegions[j];
                    // For the second region of the first baseline, i = 0 and j = 1, which gives
                    // the key "Baseline 1 Region 2 Start Station".
                    properties.Add($"Baseline {i + 1} Region {j + 1} Start Station", region.StartStation.ToString());
                    properties.Add($"Baseline {i + 1} Region {j + 1} End Station", region.EndStation.ToString());
                    // The three frequency rows come from the region's AppliedAssemblySetting, so
                    // they describe how often that region's assembly is applied.
                    properties.Add($"Baseline {i + 1} Region {j + 1} FrequencyAlongCurves", region.AppliedAssemblySetting.FrequencyAlongCurves.ToString());
                    properties.Add($"Baseline {i + 1} Region {j + 1} FrequencyAlongTangents", region.AppliedAssemblySetting.FrequencyAlongTangents.ToString());
                    properties.Add($"Baseline {i + 1} Region {j + 1} FrequencyAlongSpirals", region.AppliedAssemblySetting.FrequencyAlongSpirals.ToString());

                    // The assembly is read from the region itself, which names the assembly
                    // applied to it.
                    Autodesk.Civil.DatabaseServices.Assembly assembly = trans.GetObject(region.AssemblyId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Assembly;
                    // When the region's AssemblyId does not open as an Assembly, only the name and
                    // description rows are left out. The station and frequency rows above are
                    // still written.
                    if (assembly != null)
                    {
                        properties.Add($"Baseline {i + 1} Region {j + 1} Assembly Name", assembly.Name);
                        properties.Add($"Baseline {i + 1} Region {j + 1} Assembly Description", assembly.Description);
                    }
                }

                // GetTargets returns the baseline's list of subassembly targets. Its count, and
                // each target's DisplayName and TargetType, become rows.
                var baselineTargets = baseline.GetTargets();

                properties.Add($"Baseline {i + 1} Name", baseline.Name);
                properties.Add($"Baseline {i + 1} Start Station", baseline.StartStation.ToString());
                properties.Add($"Baseline {i + 1} End Station", baseline.EndStation.ToString());
                properties.Add($"Baseline {i + 1} Targets Count", baselineTargets.Count.ToString());
                for (int j = 0; j < baselineTargets.Count; j++)
                {
                    SubassemblyTargetInfo target = baselineTargets[j];

                    properties.Add($"Baseline {i + 1} Target {j + 1} Name", target.DisplayName);
                    properties.Add($"Baseline {i + 1} Target {j + 1} Type", target.TargetType.ToString());

                    // Every target row also stores the name of the baseline's own alignment,
                    // opened through the ObjectId rather than through trans. As a result, all
                    // targets of one baseline show the same alignment name.
                    ObjectId alignId = baseline.AlignmentId;
                    Autodesk.Civil.DatabaseServices.Alignment alignment = (Autodesk.Civil.DatabaseServices.Alignment) alignId.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    if (alignment != null)
                    {
                        properties.Add($"Baseline {i + 1} Target {j + 1} Alignment Name", alignment.Name);
                    }
                }

                // This count is written after the region and target rows. It equals the number of
                // regions the inner loop above went through.
                properties.Add($"Baseline {i + 1} Baseline Regions", baseline.BaselineRegions.Count.ToString());
            }

            // Only the start and end stations of each slope pattern are recorded.
            var corridorSlopePatterns = corridor.SlopePatterns;
            properties.Add("Slopes Count", corridorSlopePatterns.Count.ToString());
            for (int i = 0; i < corridorSlopePatterns.Count; i++)
            {
                var corridorSlopePattern = corridorSlopePatterns[i];

                properties.Add($"Slope {i + 1} Start Station", corridorSlopePattern.StartStation.ToString());
                properties.Add($"Slope {i + 1} End Station", corridorSlopePattern.EndStation.ToString());
            }

            // Only the names of the corridor surfaces are recorded, numbered from 1 after a count
            // row.
            var corridorSurfaces = corridor.CorridorSurfaces;
            properties.Add("Surfaces Count", corridorSurfaces.Count.ToString());
            for (int i = 0; i < corridorSurfaces.Count; i++)
            {
                var corridorSurface = corridorSurfaces[i];

                properties.Add($"Surface {i + 1} Name", corridorSurface.Name);
            }

            return properties;
        }

        /// <summary>
        /// Unlike the other readers this one is public, so it can be called directly with an
        /// assembly already opened in trans. Each group gets a name row and a subassembly count. A
        /// subassembly id that does not open as a Subassembly adds no rows, but the group's count
        /// still includes it.
        /// </summary>
        public static Dictionary<string, string> GetAssemblyProperties(Autodesk.Civil.DatabaseServices.Assembly assembly, Transaction trans)
        {
            var properties = new Dictionary<string, string>
            {
                { "Name", assembly.Name },
                { "Description", assembly.Description }
            };

            for (int i = 0; i < assembly.Groups.Count; i++)
            {
                AssemblyGroup assemblyGroup = assembly.Groups[i];

                properties.Add($"Group {i + 1} Name", assemblyGroup.Name);

                var subassemblyIds = assemblyGroup.GetSubassemblyIds();
                properties.Add($"Group {i + 1} Subassemblies Count", subassemblyIds.Count.ToString());
                for (int j = 0; j < subassemblyIds.Count; j++)
                {
                    var subassemblyId = subassemblyIds[j];
                    var subassembly = trans.GetObject(subassemblyId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Subassembly;
                    if (subassembly != null)
                    {
                        properties.Add($"Group {i + 1} Subassembly {j + 1} Name", subassembly.Name);
                        properties.Add($"Group {i + 1} Subassembly {j + 1} Description", subassembly.Description);
                    }
                }
            }

            return properties;
        }

        /// <summary>
        /// Writes five rows read straight off the subassembly. No related objects are opened.
        /// </summary>
        private static Dictionary<string, string> GetSubassemblyProperties(Subassembly subassembly, Transaction trans)
        {
            var properties = new Dictionary<string, string>
            {
                { "Name", subassembly.Name},
                { "Description", subassembly.Description },
                { "Type", subassembly.StyleName },
                { "Layer", subassembly.Layer },
                { "Side", subassembly.Side.ToString() }
            };
            
            return properties;
        }

        /// <summary>
        /// Writes name, description and parcel count, then five numbered rows per parcel.
        /// GetParcelIds is called again for the loop bound and on every iteration, so each pass
        /// fetches the id collection afresh rather than reusing one list.
        /// </summary>
        private static Dictionary<string, string> GetSiteProperties(Site site, Transaction trans)
        {
            var properties = new Dictionary<string, string>
            {
                { "Name", site.Name },
                { "Description", site.Description },
                { "Parcel Count", site.GetParcelIds().Count.ToString() }
            };

            for (int i = 0; i < site.GetParcelIds().Count; i++)
            {
                ObjectId parcelId = site.GetParcelIds()[i];
                Parcel parcel = trans.GetObject(parcelId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Parcel;
                // Parcels that fail to open are skipped, which leaves gaps in the "Parcel N"
                // numbering.
                if (parcel != null)
                {
                    properties.Add($"Parcel {i + 1} Name", parcel.Name);
                    properties.Add($"Parcel {i + 1} Area", parcel.Area.ToString());
                    properties.Add($"Parcel {i + 1} Description", parcel.Description);
                    properties.Add($"Parcel {i + 1} Style", parcel.StyleName);
                    properties.Add($"Parcel {i + 1} Layer", parcel.Layer);
                }
            }

            return properties;
        }

        /// <summary>
        /// Eleven rows read straight off the parcel, with AreaLocation split into separate X, Y and
        /// Z rows. No related objects are opened.
        /// </summary>
        private static Dictionary<string, string> GetParcelProperties(Parcel parcel, Transaction trans)
        {
            var properties = new Dictionary<string, string>
            {
                { "Name", parcel.Name},
                { "Area", parcel.Area.ToString() },
                { "Description", parcel.Description },
                { "Style", parcel.StyleName },
                { "Layer", parcel.Layer },
                { "Start Point", parcel.StartPoint.ToString() },
                { "End Point", parcel.EndPoint.ToString() },
                { "Number", parcel.Number.ToString() },
                { "AreaLocationX", parcel.AreaLocation.X.ToString() },
                { "AreaLocationY", parcel.AreaLocation.Y.ToString() },
                { "Area Location Z", parcel.AreaLocation.Z.ToString() }
            };
            
            return properties;
        }

        /// <summary>
        /// Writes the profile's own data, the name of its parent alignment when it has one, and a
        /// JSON list of its entity types.
        /// </summary>
        private static Dictionary<string, string> GetProfileProperties(Profile profile, Transaction trans)
        {
            var properties = new Dictionary<string, string>
            {
                { "Name", profile.Name },
                { "Description", profile.Description },
                { "Style", profile.StyleName },
                { "Layer", profile.Layer },
                { "Profile Type", profile.ProfileType.ToString() },
                { "Length", profile.Length.ToString() },
                { "Entities Count", profile.Entities.Count.ToString() },
                { "Start Station", profile.StartingStation.ToString() },
                { "End Station", profile.EndingStation.ToString() }
            };

            // The ObjectId.Null check skips the lookup for a profile that is not tied to an
            // alignment. In that case the "Alignment Name" key is absent rather than empty.
            if (profile.AlignmentId != ObjectId.Null)
            {
                var alignment = trans.GetObject(profile.AlignmentId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Alignment;
                if (alignment != null)
                {
                    properties.Add("Alignment Name", alignment.Name);
                }
            }

            // Each entry holds only Type, so the JSON looks like [{"Type":"..."},{"Type":"..."}].
            // A profile with no entities gives "[]".
            var geometryEntities = new List<Dictionary<string, string>>();
            for (int i = 0; i < profile.Entities.Count; i++)
            {
                ProfileEntity entity = profile.Entities[i];

                var entityDict = new Dictionary<string, string>
                {
                    { "Type", entity.EntityType.ToString() },
                };

                geometryEntities.Add(entityDict);
            }
            properties.Add("Geometry Entities", JsonSerializer.Serialize(geometryEntities));
            
            return properties;
        }

        /// <summary>
        /// Writes header rows, then a count and numbered names first for pipes and then for
        /// structures. An id that does not open as the expected type is skipped, which leaves a gap
        /// in its numbering while the count still includes it.
        /// </summary>
        private static Dictionary<string, string> GetPipeNetworkProperties(Autodesk.Civil.DatabaseServices.Network pipeNetwork, Transaction trans)
        {
            var properties = new Dictionary<string, string>
            {
                { "Name", pipeNetwork.Name },
                { "Description", pipeNetwork.Description },
                { "Referrence Alignment Name", pipeNetwork.ReferenceAlignmentName },
                { "Referrence Surface Name", pipeNetwork.ReferenceSurfaceName }
            };

            // Many of the functions here use ObjectId Collections.
            var pipeIds = pipeNetwork.GetPipeIds();
            properties.Add("Pipe Count", pipeIds.Count.ToString());

            for (int i = 0; i < pipeIds.Count; i++)
            {
                ObjectId pipeId = pipeIds[i];
                Pipe pipe = trans.GetObject(pipeId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Pipe;
                if (pipe != null)
                {
                    properties.Add($"Pipe {i + 1} Name", pipe.Name);
                }
            }

            var structureIds = pipeNetwork.GetStructureIds();
            properties.Add("Structure Count", structureIds.Count.ToString());

            for (int i = 0; i < structureIds.Count; i++)
            {
                ObjectId structureId = structureIds[i];
                Structure structure = trans.GetObject(structureId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Structure;
                if (structure != null)
                {
                    properties.Add($"Structure {i + 1} Name", structure.Name);
                }
            }
            
            return properties;
        }

        /// <summary>
        /// Writes four rows common to all surfaces, then adds rows specific to the surface's type.
        /// All helpers append to this one dictionary, so their keys must not overlap, or Add
        /// throws.
        /// </summary>
        private static Dictionary<string, string> GetSurfaceProperties(Autodesk.Civil.DatabaseServices.Surface surface, Transaction trans)
        {
            var properties = new Dictionary<string, string>
            {
                { "Name", surface.Name },
                { "Description", surface.Description },
                { "Style", surface.StyleName },
                { "Layer", surface.Layer }
            };

            // Terrain rows are added first for any surface that implements ITerrainSurface,
            // independently of the type chain below.
            if (surface is ITerrainSurface terrainSurface)
            {
                AddTerrainProperties(properties, terrainSurface);
            }
            // The branches are tested in this order and only the first match runs. A surface
            // therefore gets exactly one "Surface Type" row, or none when it is none of these four
            // types.
            if (surface is TinVolumeSurface tinVolume)
            {
                properties.Add("Surface Type", "TinVolumeSurface");
                AddTinSurfaceProperties(properties, tinVolume);
                AddTinVolumeSurfaceProperties(properties, tinVolume);

                var tinVolumeGsProperties = tinVolume.GetGeneralProperties();
                AddGeneralSurfaceProperties(properties, tinVolumeGsProperties);
            }
            else if (surface is Autodesk.Civil.DatabaseServices.TinSurface tinSurface)
            {
                properties.Add("Surface Type", "TinSurface");
                AddTinSurfaceProperties(properties, tinSurface);

                var tinGsProperties = tinSurface.GetGeneralProperties();
                AddGeneralSurfaceProperties(properties, tinGsProperties);
            }
            else if (surface is GridVolumeSurface gridVolume)
            {
                properties.Add("Surface Type", "GridVolumeSurface");
                AddGridSurfaceProperties(properties, gridVolume);
                AddGridVolumeSurfaceProperties(properties, gridVolume);

                var gridVolumeGsProperties = gridVolume.GetGeneralProperties();
                AddGeneralSurfaceProperties(properties, gridVolumeGsProperties);
            }
            else if (surface is GridSurface gridSurface)
            {
                // This branch adds grid rows only; it does not call AddGeneralSurfaceProperties.
                properties.Add("Surface Type", "GridSurface");
                AddGridSurfaceProperties(properties, gridSurface);
            }

            return properties;
        }
        /// <summary>
        /// Copies five values from a single GetTerrainProperties call: the maximum, minimum and
        /// mean grade or slope, plus the 3D and 2D surface areas.
        /// </summary>
        private static void AddTerrainProperties(Dictionary<string, string> properties, ITerrainSurface terrainSurface)
        {
            var terrainSurfaceProperties = terrainSurface.GetTerrainProperties();
            properties.Add("MaximumGradeOrSlope", terrainSurfaceProperties.MaximumGradeOrSlope.ToString());
            properties.Add("MinimumGradeOrSlope", terrainSurfaceProperties.MinimumGradeOrSlope.ToString());
            properties.Add("MeanGradeOrSlope", terrainSurfaceProperties.MeanGradeOrSlope.ToString());
            properties.Add("Area 3D", terrainSurfaceProperties.SurfaceArea3D.ToString());
            properties.Add("Area 2D", terrainSurfaceProperties.SurfaceArea2D.ToString());
        }

        /// <summary>
        /// Takes ITinSurface, so both the TinSurface and TinVolumeSurface branches share it. It
        /// reads every value from one GetTinProperties call.
        /// </summary>
        private static void AddTinSurfaceProperties(Dictionary<string, string> properties, ITinSurface tinSurface)
        {
            var tinSurfaceProperties = tinSurface.GetTinProperties();
            properties.Add("Maximum Triangle Area", tinSurfaceProperties.MaximumTriangleArea.ToString());
            properties.Add("Minimum Triangle Area", tinSurfaceProperties.MinimumTriangleArea.ToString());
            properties.Add("Maximum Triangle Length", tinSurfaceProperties.MaximumTriangleLength.ToString());
            properties.Add("Minimum Triangle Length", tinSurfaceProperties.MinimumTriangleLength.ToString());
            properties.Add("Number Of Triangles", tinSurfaceProperties.NumberOfTriangles.ToString());
        }

        /// <summary>
        /// Adjusted volumes go under the plain "Cut/Fill/Net Volume" keys, and unadjusted ones
        /// under the "Unadjusted" keys, all from a single GetVolumeProperties call.
        /// </summary>
        private static void AddTinVolumeSurfaceProperties(Dictionary<string, string> properties, TinVolumeSurface tinVolume)
        {
            var tinVolumeSurfaceProperties = tinVolume.GetVolumeProperties();
            properties.Add("Cut Volume", tinVolumeSurfaceProperties.AdjustedCutVolume.ToString());
            properties.Add("Fill Volume", tinVolumeSurfaceProperties.AdjustedFillVolume.ToString());
            properties.Add("Net Volume", tinVolumeSurfaceProperties.AdjustedNetVolume.ToString());
            properties.Add("Unadjusted Fill Volume", tinVolumeSurfaceProperties.UnadjustedFillVolume.ToString());
            properties.Add("Unadjusted Net Volume", tinVolumeSurfaceProperties.UnadjustedNetVolume.ToString());
            properties.Add("Unadjusted Cut Volume", tinVolumeSurfaceProperties.UnadjustedCutVolume.ToString());
        }

        /// <summary>
        /// Takes IGridSurface, so both grid branches share it. It writes the orientation and the X
        /// and Y spacing.
        /// </summary>
        private static void AddGridSurfaceProperties(Dictionary<string, string> properties, IGridSurface gridSurface)
        {
            var gridSurfaceProperties = gridSurface.GetGridProperties();
            properties.Add("Orientation", gridSurfaceProperties.Orientation.ToString());
            properties.Add("Grid SpacingX", gridSurfaceProperties.SpacingX.ToString());
            properties.Add("Grid SpacingY", gridSurfaceProperties.SpacingY.ToString());
        }

        /// <summary>
        /// Reads all rows from one GetVolumeProperties call. Adjusted values go under keys without
        /// the "Unadjusted" prefix.
        /// </summary>
        private static void AddGridVolumeSurfaceProperties(Dictionary<string, string> properties, GridVolumeSurface gridVolume)
        {
            var gridVolumeSurfaceProperties = gridVolume.GetVolumeProperties();
            properties.Add("Volume", gridVolumeSurfaceProperties.AdjustedCutVolume.ToString());
            properties.Add("Cut Volume", gridVolumeSurfaceProperties.AdjustedCutVolume.ToString());
            properties.Add("Fill Volume", gridVolumeSurfaceProperties.AdjustedFillVolume.ToString());
            properties.Add("Net Volume", gridVolumeSurfaceProperties.AdjustedNetVolume.ToString());
            properties.Add("Unadjusted Cut Volume", gridVolumeSurfaceProperties.UnadjustedCutVolume.ToString());
            properties.Add("Unadjusted Fill Volume", gridVolumeSurfaceProperties.UnadjustedFillVolume.ToString());
            properties.Add("Unadjusted Net Volume", gridVolumeSurfaceProperties.UnadjustedNetVolume.ToString());
        }

        /// <summary>
        /// Writes elevation statistics and the X/Y extents under fixed keys. Each surface branch
        /// calls it at most once, so its keys never repeat.
        /// </summary>
        private static void AddGeneralSurfaceProperties(Dictionary<string, string> properties, GeneralSurfaceProperties gsProperties)
        {
            properties.Add("Mean Elevation", gsProperties.MeanElevation.ToString());
            properties.Add("Maximum Elevation", gsProperties.MaximumElevation.ToString());
            properties.Add("Minimum Elevation", gsProperties.MinimumElevation.ToString());

            properties.Add("Maximum Coordinate Y", gsProperties.MaximumCoordinateY.ToString());
            properties.Add("Maximum Coordinate X", gsProperties.MaximumCoordinateX.ToString());
            properties.Add("Minimum Coordinate Y", gsProperties.MinimumCoordinateY.ToString());
            properties.Add("Minimum Coordinate X", gsProperties.MinimumCoordinateX.ToString());
        }

        /// <summary>
        /// Writes twelve rows read straight off the pipe, two computed invert rows, and the names
        /// of the start and end structures when they are connected.
        /// </summary>
        private static Dictionary<string, string> GetPipeProperties(Pipe pipe, Transaction trans)
        {
            var properties = new Dictionary<string, string>
            {
                { "Name", pipe.Name },
                { "Length2D", pipe.Length2D.ToString() },
                { "Length3D", pipe.Length3D.ToString() },
                { "Style", pipe.StyleName },
                { "InnerDiameterOrWidth", pipe.InnerDiameterOrWidth.ToString() },
                { "OuterDiameterOrHeight", pipe.OuterDiameterOrWidth.ToString() },
                { "Material", pipe.Material.ToString() },
                { "StartPoint", pipe.StartPoint.ToString() },
                { "EndPoint", pipe.EndPoint.ToString() },
                { "Layer", pipe.Layer },
                { "Slope", pipe.Slope.ToString() },
                { "PartType", pipe.PartType.ToString() },
            };

            // The inverts are calculated from the pipe's centerline points and inner height.
            double startInvert = pipe.StartPoint.Z - (pipe.InnerHeight / 2.0);
            // Example: if StartPoint.Z is 100.50 and InnerHeight is 0.60, the start invert is
            // 100.50 − 0.30 = 100.20. Both ends use the same InnerHeight.
            double endInvert = pipe.EndPoint.Z - (pipe.InnerHeight / 2.0);

            properties.Add("Start Invert", startInvert.ToString());
            properties.Add("End Invert", endInvert.ToString());

            // A pipe end with no structure has ObjectId.Null, and then its structure-name key is
            // left out rather than set to an empty string.
            if (pipe.StartStructureId != ObjectId.Null)
            {
                Structure startStructure = trans.GetObject(pipe.StartStructureId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Structure;
                if (startStructure != null)
                {
                    properties.Add("Start Structure Name", startStructure.Name);
                }
            }

            if (pipe.EndStructureId != ObjectId.Null)
            {
                Structure endStructure = trans.GetObject(pipe.EndStructureId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Structure;
                if (endStructure != null)
                {
                    properties.Add("End Structure Name", endStructure.Name);
                }
            }

            return properties;
        }

        /// <summary>
        /// Four rows read straight off the structure. No related objects are opened.
        /// </summary>
        private static Dictionary<string, string> GetStructureProperties(Structure structure, Transaction trans)
        {
            var properties = new Dictionary<string, string>
            {
                { "Name", structure.Name },
                { "Material", structure.Material.ToString() },
                { "StartPoint", structure.StartPoint.ToString() },
                { "EndPoint", structure.EndPoint.ToString() },
            };

            return properties;
        }

        private static Dictionary<string, string> GetFeatureLineProperties(FeatureLine featureLine, Transaction trans)
        {
            // The "Site Name" key is always present. It holds "" when the feature line has no
            // site, or when its SiteId does not open as a Site.
            var properties = new Dictionary<string, string>
            {
                { "Name", featureLine.Name },
                { "Style", featureLine.StyleName },
                { "Layer", featureLine.Layer },
                { "Site Name", featureLine.SiteId != ObjectId.Null ? 
                    (trans.GetObject(featureLine.SiteId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Site)?.Name ?? "" : "" },
                { "Start Point", featureLine.StartPoint.ToString() },
                { "End Point", featureLine.EndPoint.ToString() }
            };
            
            return properties;
        }

        /// <summary>
        /// Four rows read straight off the point, with PointNumber stored under "Number". No
        /// related objects are opened.
        /// </summary>
        private static Dictionary<string, string> GetCogoPointProperties(CogoPoint cogoPoint, Transaction trans)
        {
            var properties = new Dictionary<string, string>
            {
                { "Number", cogoPoint.PointNumber.ToString() },
                { "Layer", cogoPoint.Layer },
                { "Location", cogoPoint.Location.ToString() },
                { "Elevation", cogoPoint.Elevation.ToString() }
            };
            
            return properties;
        }
    }
}
