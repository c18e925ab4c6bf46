using System.Text.Json.Serialization;

namespace Runtime.Modules.OPCServer.Models;

/// <summary>
/// Represents a tag definition from EngineTags.json that will be exposed as an OPC UA node.
/// </summary>
public sealed class TagDefinition
{
    /// <summary>
    /// Address can be set during JSON deserialization but is never readable through the public API.
    /// </summary>
    private string _address = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("dataType")]
    public string DataType { get; set; } = "Float32";

    [JsonPropertyName("address")]
    public string Address { set => _address = value; }
}
