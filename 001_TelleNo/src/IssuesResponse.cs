/*
 * Plain classes that mirror the JSON of an issue-tracker search response. The shape is a list of
 * issues, each with a key, a fields object and a changelog of histories. Comments, assignee,
 * reporter and other nested objects map to small classes that carry only the members read here.
 */
using System;
using System.Collections.Generic;

public class IssuesResponse{
	public List<IssueResponse> Issues { get; set; }
}

public class IssueResponse{
    public string Key { get; set; }
    public FieldsResponse Fields { get; set; }
    public ChangelogResponse Changelog { get; set; }
}

public class ResolutionResponse {
	public string Name { get; set; }
}

public class FieldsResponse {
	public AssigneeResponse Assignee { get; set; }
	public string Summary { get; set; }
	public string[] Labels { get; set; }
	public ResolutionResponse Resolution { get; set; }	
	public IssuetypeResponse Issuetype { get; set; }
	public StatusResponse Status { get; set; }	
	public PriorityResponse Priority { get; set; }	
	public ReporterResponse Reporter { get; set; }	
	public VotesResponse Votes { get; set; }
	public WatchesResponse Watches { get; set; }
	public CommentResponse Comment { get; set; }
	public DescriptionResponse Description { get; set; }
	/// <summary>
	/// Kept as raw strings, unlike the DateTime Created on histories and comments, so callers must
	/// parse these timestamps themselves.
	/// </summary>
	public string Created { get; set; }
	public string Updated { get; set; }	
}

public class ChangelogResponse {
	public List<HistoriesResponse> Histories { get; set; }
}

public class HistoriesItemsResponse {
	public string Field { get; set; }
	public string From { get; set; }
	/// <summary>
	/// This property hides the inherited ToString method on this type. On an instance, the name
	/// refers to this string.
	/// </summary>
	public string ToString { get; set; }
}

public class HistoriesResponse{
	public string Id { get; set; }
	public DateTime Created { get; set; }	
	public CommentsAuthorResponse Author { get; set; }
	public List<HistoriesItemsResponse> Items { get; set; }
}

public class AssigneeResponse{
	public string Name { get; set; }
}

public class IssuetypeResponse {
	public string Name { get; set; }
}

public class StatusResponse{
	public string Name { get; set; }
}

public class PriorityResponse {
	public string Name { get; set; }
}

public class ReporterResponse{
	public string DisplayName { get; set; }
}

/// <summary>
/// Votes and watch counts are strings here, so callers must convert them before doing arithmetic.
/// </summary>
public class VotesResponse{
    public string Votes { get; set; }
}

public class CommentResponse {
	public List<CommentsResponse> Comments { get; set; }
}

public class CommentsResponse{
    public int Id { get; set; }
	public CommentsAuthorResponse Author { get; set; }
	public string Body { get; set; }
	public DateTime Created { get; set; }		
}

public class CommentsAuthorResponse{
    public string DisplayName { get; set; }
}

public class WatchesResponse {
	public string WatchCount { get; set; }
}

/// <summary>
/// A structured rich-text document with a version, a type and content nodes. Lowercase member names
/// mirror the JSON keys directly.
/// </summary>
public class DescriptionResponse {
        public int version { get; set; }
        public string type { get; set; }
        public List<ContentResponse> content { get; set; }
}

/// <summary>
/// Only each node's type and text are mapped, with no deeper nesting.
/// </summary>
public class ContentResponse {
		public string type { get; set; }
		public string text { get; set; }
}
