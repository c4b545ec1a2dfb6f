/*
 * Course states with fixed integer values, and none set apart at 100.
 */
namespace CourseManagement.BLL.Objects
{
    public enum CourseStatus
    {
        draft = 0,
        active = 1,
        completed = 2,
        cancelled = 3,
        none = 100 //not a status
    }
}
