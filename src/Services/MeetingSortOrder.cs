/*
 * Orderings for sorting meetings: by date in either direction, by title, or by duration.
 */
namespace MeetingScribe.Services;
public enum MeetingSortOrder { DateDesc, DateAsc, Title, Duration }
