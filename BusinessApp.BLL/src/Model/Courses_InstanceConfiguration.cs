/*
 * Holds one instance's template strings, one property per named course message or calendar
 * template. InstanceId is the key and is set by the caller rather than by the database, so each
 * instance has at most one row. Templates that are not set stay null.
 */
namespace BusinessApp.Model
{
    public class Courses_InstanceConfiguration
    {
        public int InstanceId { get; set; }

        public string SignupTemplate { get; set; }

        public string DeregisterTemplate { get; set; }

        public string MessageToTeacherTemplate { get; set; }

        public string CourseCanceledTemplate { get; set; }

        public string ShareTemplate { get; set; }

        public string RegisterColleagureTemplate { get; set; }

        public string AddedToWaitinglistTemplate { get; set; }

        public string NoLongerOnWaitinglistTemplate { get; set; }

        public string MetadataChangedTemplate { get; set; }

        public string PrintParticipantsTemplate { get; set; }

        public string CalendarInviteTemplate { get; set; }

        public string CalendarCancelTemplate { get; set; }

        public string UserMovedFromWaitingListTemplate { get; set; }
    }
}
