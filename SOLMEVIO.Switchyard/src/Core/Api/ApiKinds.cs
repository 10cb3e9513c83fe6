/*
 * Lower-case string codes naming each kind of API member, from constructors and fields through
 * methods and operators.
 */
namespace SOLMEVIO.Switchyard.Core.Api;

public static class ApiKinds
{
    public const string Ctor = "ctor";
    public const string Field = "field";
    public const string EnumMember = "enummember";
    public const string Property = "property";
    public const string Indexer = "indexer";
    public const string Event = "event";
    public const string Method = "method";
    public const string Operator = "operator";
}
