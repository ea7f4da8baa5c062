using System.Collections.Generic;
using System;

[Serializable]
public struct LocalisationObject
{
    /// <summary>
    /// keyStr is the readable key and key is its integer form; languageStrings is indexed by
    /// language, so a missing entry means no string for that language.
    /// </summary>
    public string keyStr;
    public int key;

    /// <summary>
    /// Hold the language strings. In the order defined in Language.cs
    /// </summary>
    public List<string> languageStrings;
}
