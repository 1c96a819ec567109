/*
 * Holds one cookie in the shape of its JSON form. The property names are lowercase so they match
 * the JSON keys by name, and the four flag fields go through StringToBooleanConverter.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Electron;

public class ElectronCookie
{
    public string domain { get; set; }

    public double? expirationDate { get; set; }

    [JsonConverter(typeof(StringToBooleanConverter))]
    public string hostOnly { get; set; }

    [JsonConverter(typeof(StringToBooleanConverter))]
    public string httpOnly { get; set; }

    public string name { get; set; }

    public string path { get; set; }

    [JsonConverter(typeof(StringToBooleanConverter))]
    public string secure { get; set; }
    [JsonConverter(typeof(StringToBooleanConverter))]
    public string session { get; set; }
    public string value { get; set; }
}
