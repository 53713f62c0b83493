namespace Spindle.Windows.Views.Shell;

/// <summary>The pages the shell navigates between.</summary>
public enum Section { Timer, Calendar, Reports, Projects, Clients, Tags, Settings }

/// <summary>How a notice reads: done, or gone wrong.</summary>
public enum NoticeKind { Success, Error }
