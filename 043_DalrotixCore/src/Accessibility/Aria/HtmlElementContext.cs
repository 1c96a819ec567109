/*
 * Context flags that element rule conditions require or forbid, checked against
 * HtmlElementFacts.Context.
 */
namespace Dalrotix.Core.Accessibility.Aria;

public enum HtmlElementContext
{
    InSectioningContent = 0,
    InMain = 1,
    ChildOfDl = 2,
    ChildOfList = 3,
    HasFigcaption = 4,
    HasAccessibleName = 5,
    SummaryOfDetails = 6,
    InTableRoleTable = 7,
    InTableRoleGrid = 8,
    IsColumnHeader = 9,
    IsRowHeader = 10,
}
