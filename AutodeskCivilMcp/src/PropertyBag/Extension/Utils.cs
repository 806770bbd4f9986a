using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

/// <summary>
/// Provides utility methods for Civil 3D operations
/// </summary>
public static partial class Utils
{
    #region Constants

    /// <summary>
    /// Epsilon value for floating-point comparisons in geometric operations
    /// </summary>
    public const double Epsilon = 1e-10;

    #endregion

    #region check value

    /// <summary>
    /// Checks if a value is approximately zero using epsilon comparison
    /// </summary>
    /// <param name="value">Value to check</param>
    /// <returns>True if value is approximately zero</returns>
    public static bool FuzzyZero(double value)
    {
        // Strict comparison: exactly 1e-10 is not zero, and NaN always gives false.
        return Math.Abs(value) < Epsilon;
    }

    #endregion

    #region convert

    /// <summary>
    /// Converts a collection of stations to a double array safely
    /// </summary>
    /// <param name="stations">Stations to convert</param>
    /// <returns>double[] array of stations, or empty array if conversion fails</returns>
    public static double[] ConvertStationsToArray(IEnumerable<double> stations)
    {
        // If enumerating the source throws partway, the stations read so far are discarded and an
        // empty array is returned.
        try
        {
            if (stations == null)
            {
                // A null input and a failure both give an empty array, so callers cannot tell them
                // apart.
                return [];
            }
            var stationList = new List<double>();
            foreach (var station in stations)
            {
                stationList.Add(station);
            }
            // The result is a separate copy, so later changes to the source do not affect it.
            return [.. stationList];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Converts an ObjectIdCollection to an ObjectId array safely
    /// </summary>
    /// <param name="objectIdCollection">ObjectIdCollection to convert</param>
    /// <returns>ObjectId[] array, or empty array if conversion fails</returns>
    public static ObjectId[] ConvertObjectIdCollectionToArray(ObjectIdCollection objectIdCollection)
    {
        try
        {
            if (objectIdCollection == null || objectIdCollection.Count == 0)
            {
                return [];
            }

            return [.. objectIdCollection.Cast<ObjectId>()];
        }
        catch
        {
            return [];
        }
    }

    #endregion

    #region Event Utils

    /// <summary>
    /// Gets all ObjectIds from a collection using a provided ID getter function
    /// </summary>
    /// <typeparam name="TCollection">Type of the collection class</typeparam>
    /// <param name="db">Database context</param>
    /// <param name="collection">Collection of ObjectIds containing TCollection objects</param>
    /// <param name="idGetter">Function to extract the desired ObjectIdCollection from a TCollection instance</param>
    /// <returns>Collection of ObjectIds from the specified property</returns>
    public static IEnumerable<ObjectId> GetAllIdsFromCollection<TCollection>(
        Database db,
        ObjectIdCollection collection,
        Func<TCollection, ObjectIdCollection> idGetter) where TCollection : DBObject
    {
        // A null collection throws here, because Cast rejects null and this overload has no try
        // block.
        return GetAllIdsFromCollection(db, collection.Cast<ObjectId>(), idGetter);
    }

    /// <summary>
    /// Opens each id as a TCollection and gathers the ids its getter returns; ids that are not a
    /// TCollection are skipped.
    /// </summary>
    public static IEnumerable<ObjectId> GetAllIdsFromCollection<TCollection>(
        Database db,
        IEnumerable<ObjectId> collection,
        Func<TCollection, ObjectIdCollection> idGetter) where TCollection : DBObject
    {
        var ids = new List<ObjectId>();
        using var tr = db.TransactionManager.StartTransaction();
        foreach (ObjectId id in collection)
            if (tr.GetObject(id, OpenMode.ForRead) is TCollection owner)
                ids.AddRange(idGetter(owner).Cast<ObjectId>());
        tr.Commit();
        return ids;
    }

    /// <summary>
    /// Gets all Deck (BridgeDeck) ObjectIds from the Civil document
    /// </summary>
    /// <param name="db">Database to get Deck IDs from</param>
    /// <returns>Collection of Deck ObjectIds</returns>
    public static IEnumerable<ObjectId> GetBridgeDecksIds(Database db)
    {
        var deckIds = new List<ObjectId>();
        // Failures inside GetCivilDocument are not caught here and reach the caller; only failures
        // on a single bridge are skipped, and the remaining bridges are still read.
        foreach (ObjectId bridgeId in CivilDocument.GetCivilDocument(db).GetBridgeIds())
        {
            try
            {
                // GetObject opens through the top transaction, so the caller must have a
                // transaction running. Otherwise every bridge throws and is silently skipped.
                Bridge? bridge = bridgeId.GetObject(OpenMode.ForRead) as Bridge;
                if (bridge != null)
                {
                    // A bridge with no deck adds nothing, so the result can hold fewer ids than
                    // there are bridges.
                    if (!bridge.DeckId.IsNull)
                    {
                        deckIds.Add(bridge.DeckId);
                    }
                }
            }
            catch
            {
                // ignore
            }
        }
        return deckIds;
    }
    #endregion
    /// <summary>
    /// Gets all PressurePipeRun instances from the database
    /// </summary>
    /// <param name="database">Database to search</param>
    /// <returns>Collection of PressurePipeRun instances</returns>
    public static IEnumerable<PressurePipeRun> GetPressurePipeRuns(Database database)
    {
        // If any one network fails, every run gathered so far is dropped and an empty result comes
        // back. This is unlike GetBridgeDecksIds, which skips just the failing item.
        try
        {
            ObjectIdCollection networkIds = CivilDocument.GetCivilDocument(database).GetPressurePipeNetworkIds();
            var runs = new List<PressurePipeRun>();

            foreach (ObjectId networkId in networkIds)
            {
                PressurePipeNetwork? network = networkId.GetObject(OpenMode.ForRead) as PressurePipeNetwork;
                if (network != null)
                {
                    // Get all pipe runs from this network
                    runs.AddRange(network.PipeRuns.Cast<PressurePipeRun>());
                }
            }

            return runs;
        }
        catch
        {
            return Enumerable.Empty<PressurePipeRun>();
        }
    }
}
