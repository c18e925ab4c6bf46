// Stand-in for the OPC UA stack (Opc.Ua): ids, names, status codes, identity tokens and
// configuration, only as far as Runtime.Modules.OPCServer uses them. No network protocol.
using System.Reflection;

namespace Opc.Ua;

public sealed record NodeId(object Identifier, ushort NamespaceIndex = 0);
public sealed record QualifiedName(string Name, ushort NamespaceIndex = 0);
public sealed record LocalizedText(string Text);
public readonly record struct StatusCode(uint Code);
/// <summary>
/// Carries no bounds in this stub, whereas the real NumericRange describes an index range for
/// reading or writing part of an array value.
/// </summary>
public readonly struct NumericRange { }

public static class StatusCodes
{
    public static readonly StatusCode Good = new(0);
    public static readonly StatusCode BadNodeIdUnknown = new(0x80340000);
    public static readonly StatusCode BadNotWritable = new(0x803B0000);
    public static readonly StatusCode BadIdentityTokenRejected = new(0x80210000);
    public static readonly StatusCode BadSessionNotActivated = new(0x80270000);
    public static readonly StatusCode BadUserAccessDenied = new(0x801F0000);
    public static readonly StatusCode BadUnexpectedError = new(0x80010000);
}

public class ServiceResult(StatusCode code)
{
    public StatusCode StatusCode { get; } = code;
    public static readonly ServiceResult Good = new(StatusCodes.Good);
}

public sealed class ServiceResultException(StatusCode code)
    : Exception($"OPC UA status 0x{code.Code:X8}")
{
    public StatusCode StatusCode { get; } = code;
}

public static class ObjectIds { public static readonly NodeId ObjectsFolder = new(85u); }
public static class ObjectTypeIds { public static readonly NodeId FolderType = new(61u); }
public static class VariableTypeIds { public static readonly NodeId BaseDataVariableType = new(63u); }
public static class ReferenceTypeIds { public static readonly NodeId Organizes = new(35u); }

public static class DataTypeIds
{
    public static readonly NodeId Boolean = new(1u), Int16 = new(4u), UInt16 = new(5u), Int32 = new(6u),
        UInt32 = new(7u), Float = new(10u), Double = new(11u), String = new(12u);
}

public static class ValueRanks { public const int Scalar = -1; }
public static class AccessLevels { public const byte CurrentRead = 1, CurrentWrite = 2; }

public enum UserTokenType { Anonymous, UserName, Certificate, IssuedToken }

public abstract class UserIdentityToken { public abstract UserTokenType TokenType { get; } }
public sealed class AnonymousIdentityToken : UserIdentityToken
{
    public override UserTokenType TokenType => UserTokenType.Anonymous;
}
public sealed class UserNameIdentityToken : UserIdentityToken
{
    public string UserName { get; set; } = "";
    public string DecryptedPassword { get; set; } = "";
    public override UserTokenType TokenType => UserTokenType.UserName;
}

public sealed class UserIdentity
{
    public UserIdentity() => DisplayName = "Anonymous";
    public UserIdentity(UserNameIdentityToken token) => DisplayName = token.UserName;
    public string DisplayName { get; }
}

public sealed class UserTokenPolicy(UserTokenType tokenType) { public UserTokenType TokenType { get; } = tokenType; }

public sealed class ServerConfiguration
{
    public List<string> BaseAddresses { get; } = new();
    public List<UserTokenPolicy> UserTokenPolicies { get; } = new();
}

public sealed class ApplicationConfiguration
{
    public string ApplicationName { get; set; } = "";
    public ServerConfiguration ServerConfiguration { get; set; } = new();
}

public static class Utils
{
    private static readonly Assembly Entry = Assembly.GetEntryAssembly() ?? typeof(Utils).Assembly;
    public static string GetAssemblySoftwareVersion() => $"{Entry.GetName().Version}";
    public static string GetAssemblyBuildNumber() => $"{Entry.GetName().Version?.Build}";
    public static DateTime GetAssemblyTimestamp() => File.GetLastWriteTimeUtc(Entry.Location);
}
