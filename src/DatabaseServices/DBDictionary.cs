/*
 * Presents a named dictionary whose entries live in the object's own group-code list. Entradas
 * rescans that list on every call, pairing each code 3 key with the code 350 or 360 entity name
 * that follows it. Count, the lookups and the enumeration therefore always show the current data.
 * The methods that make changes require write access and an id in the database, send dictadd,
 * dictremove or dictrename requests, and then call Recargar.
 */
using System.Collections;
using EvvoNia.Runtime;

namespace EvvoNia.DatabaseServices;

/// <summary>
/// An entry created by default has a null Key, and the lookups use this to detect that nothing was
/// found.
/// </summary>
public readonly struct DBDictionaryEntry(string key, ObjectId value)
{
    public string Key { get; } = key;
    public ObjectId Value { get; } = value;
    public ObjectId m_value => Value;
}

public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    public DBDictionary() : base("DICTIONARY")
    {
        datos.AddRange([
            new DottedPair(100, "AcDbDictionary"),
            new DottedPair(280, 0), // hardOwnerFlag
            new DottedPair(281, 1)]);
    }

    private List<DBDictionaryEntry> Entradas()
    {
        List<DBDictionaryEntry> e = new();
        // Stops one short of the end because each match needs an item after the key.
        for (int k = 0; k + 1 < datos.Count; k++)
        {
            if (datos[k] is DottedPair { Car: 3, Cdr: string clave } &&
                datos[k + 1] is DottedPair { Car: 350 or 360, Cdr: EntityName en })
            {
                e.Add(new DBDictionaryEntry(clave, ObjectId.De(en.Handle)));
            }
        }

        return e;
    }

    /// <summary>
    ///     Gets the number of object/key pairs in this dictionary.
    /// </summary>
    public int Count => Entradas().Count;

    /// <summary>
    /// Key comparison ignores case, so "MyKey" and "MYKEY" name the same entry.
    /// </summary>
    public bool Contains(string entryName) =>
        Entradas().Any(e => e.Key.Equals(entryName, StringComparison.OrdinalIgnoreCase));

    public bool Contains(ObjectId objId) => Entradas().Any(e => e.Value == objId);

    /// <summary>
    ///     Gets the ObjectId for the given entryName (key).
    /// </summary>
    public ObjectId GetAt(string entryName)
    {
        DBDictionaryEntry e = Entradas().FirstOrDefault(e => e.Key.Equals(entryName, StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on this struct yields an entry with a null Key when nothing matches,
        // which is turned into KeyNotFound.
        if (e.Key == null)
            throw new Runtime.Exception(ErrorStatus.KeyNotFound, entryName);
        return e.Value;
    }

    /// <summary>
    ///     Returns the name of the dictionary's entry associated with a given object.
    /// </summary>
    public string NameAt(ObjectId id) =>
        Entradas().FirstOrDefault(e => e.Value == id).Key ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound);

    /// <summary>
    ///     Adds an object/key pair to the dictionary if the key is not used. If the key is already being used, it assigns
    ///     the object to the existing key entry in the dictionary.
    /// </summary>
    public ObjectId SetAt(string searchKey, DBObject newValue)
    {
        AssertWriteEnabled();
        if (id.IsNull)
            throw new Runtime.Exception(ErrorStatus.NotInDatabase);

        // A new object with no id is created through entmakex from its own group-code list, and
        // its id is set from the returned handle. Creation failing throws InvalidInput.
        if (newValue.id.IsNull)
        {
            EntityName en = L.Call("entmakex", new object[] { newValue.datos.ToArray() }) is EntityName n
                ? n
                : throw new Runtime.Exception(ErrorStatus.InvalidInput, "SetAt " + searchKey);
            newValue.id = ObjectId.De(en.Handle);
        }

        // An existing key is removed first, so SetAt replaces the entry rather than adding a
        // second one under the same name.
        if (Contains(searchKey))
            L.Call("dictremove", id.Lisp(), searchKey);
        L.Call("dictadd", id.Lisp(), searchKey, newValue.id.Lisp());
        // Both objects are reloaded, so their cached lists reflect the new ownership.
        newValue.Recargar();
        Recargar();
        return newValue.id;
    }

    public ObjectId Remove(string key)
    {
        AssertWriteEnabled();
        // The lookup runs before the removal, so a missing key throws KeyNotFound and nothing is
        // removed. The local id shadows the field, hence this.id below.
        ObjectId id = GetAt(key);
        L.Call("dictremove", this.id.Lisp(), key);
        Recargar();
        return id;
    }

    public void Remove(ObjectId objId) => Remove(NameAt(objId));

    /// <summary>
    ///     Remaps the key for an existing entry in the dictionary, setting it to a new key name.
    /// </summary>
    public void SetName(string oldName, string newName)
    {
        AssertWriteEnabled();
        L.Call("dictrename", id.Lisp(), oldName, newName);
        Recargar();
    }

    /// <summary>
    /// The constructor writes 0 at code 280, so a new dictionary reports false.
    /// </summary>
    public bool TreatElementsAsHard => I(280, 0) != 0;

    /// <summary>
    ///     Gets the enumerator for iterating over the DBDictionaryEntries in the dictionary.
    /// </summary>
    public IEnumerator<DBDictionaryEntry> GetEnumerator() => Entradas().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
