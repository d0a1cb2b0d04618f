/*
 * Serialization choices whose GetDescription text differs from the member name, e.g. binary_utf8
 * gives "binary-utf8".
 */
using System.ComponentModel;

namespace Obvavio.Blazor.PeerJS.Services;

public enum ESerializationType
{
    [Description("binary")] binary,
    [Description("binary-utf8")] binary_utf8,
    [Description("json")] json,
    [Description("none")] none
}
