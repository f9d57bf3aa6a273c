using System.IO;
using LiteDB;
using SystemCare.Common;

namespace SystemCare.DataAccess;

/// <summary>
/// The older classes' store: named collections of one LiteDB file, SystemCare.db in Const.DataPath.
/// Each call opens the file and closes it again.
/// </summary>
public static class DataProvider
{
    private static LiteDatabase Open()
    {
        Directory.CreateDirectory(Const.DataPath);
        return new LiteDatabase(Path.Combine(Const.DataPath, "SystemCare.db"));
    }

    public static bool DbCollectionExists(string collectionName)
    {
        using LiteDatabase db = Open();
        return db.CollectionExists(collectionName);
    }

    public static IEnumerable<T> getDbCollectionList<T>(string collectionName)
    {
        using LiteDatabase db = Open();
        return db.GetCollection<T>(collectionName).FindAll().ToList();
    }

    /// <summary>Adds the item; an Id of 0 is given the next free number.</summary>
    public static void InsertDbCollection<T>(string collectionName, T item)
    {
        using LiteDatabase db = Open();
        db.GetCollection<T>(collectionName).Insert(item);
    }

    /// <summary>Replaces the stored item of the same Id.</summary>
    public static void UpdateDbCollection<T>(string collectionName, T item)
    {
        using LiteDatabase db = Open();
        db.GetCollection<T>(collectionName).Update(item);
    }

    public static void DeleteDbCollection<T>(string collectionName, BsonValue id)
    {
        using LiteDatabase db = Open();
        db.GetCollection<T>(collectionName).Delete(id);
    }
}
