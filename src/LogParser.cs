/*
 * Deserializes log text into a DataLog using a shared YamlDotNet deserializer that maps camel-case
 * keys onto the fields and skips keys with no matching field.
 */
using System;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Object = System.Object;

public class LogParser
{
    static Deserializer msgDeserializer = new DeserializerBuilder()
        .IgnoreUnmatchedProperties()
        .WithNamingConvention(new CamelCaseNamingConvention())
        .Build();

    public static DataLog ParseFile(string file)
    {
        return (DataLog)msgDeserializer.Deserialize(file, 
            typeof(DataLog));
    }
}
