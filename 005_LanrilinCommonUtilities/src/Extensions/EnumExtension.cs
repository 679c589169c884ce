/*
 * Extension that returns an enum value's Description attribute text, or its ToString name when the
 * member has none.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ComponentModel;

namespace Lanrilin.Common.Utilities.Extensions
{
    public static class EnumExtension
    {
        public static string GetDescription(this Enum en)
        {
            // An undefined value such as 5 matches no member and comes back as "5". A Description
            // attribute with empty text returns that empty text.
            MemberInfo[] memberInfos = en.GetType().GetMember(en.ToString());

            if (memberInfos != null && memberInfos.Any())
            {
                object[] descriptionAttributes = memberInfos[0].GetCustomAttributes(
                    typeof(DescriptionAttribute),
                    false);

                if (descriptionAttributes != null && descriptionAttributes.Any())
                {
                    return ((DescriptionAttribute)descriptionAttributes[0]).Description;
                }
            }
            return en.ToString();
        }
    }
}
