/*
 * Holds one attachment's file name, content type and raw bytes.
 */
namespace ProductivityTimesheetApp.Services;

public sealed record EmailAttachment(
    string FileName,
    string ContentType,
    byte[] ContentBytes);
