/*
 * Kinds of login protection found on a page, with EnumMember serialized names.
 */
using System.Runtime.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit.Models;

public enum LoginProtectionType
{
    [EnumMember(Value = "none")]
    None,

    [EnumMember(Value = "loginForm")]
    LoginForm,

    [EnumMember(Value = "passwordField")]
    PasswordField
}
