/*
 * Immutable records for setting up one-to-one conversations: a ClaimKeyPackageRequest yields a
 * ClaimedKeyPackage, whose ClaimId a CreateConversationRequest then carries with a group id and
 * welcome.
 */
namespace Selsarex.Messenger;

public sealed record KeyPackagePublished(string PackageId, bool AlreadyPublished);

public sealed record ClaimKeyPackageRequest(string TargetDeviceId, string ConversationId);

/// <summary>
/// Bundles the claim handle with the device and package it refers to, so one response carries both.
/// </summary>
public sealed record ClaimedKeyPackage(
    string ClaimId,
    string ConversationId,
    long ExpiresAt,
    DirectoryDevice Device,
    PublishedKeyPackage Package);

public sealed record CreateConversationRequest(string ConversationId, string ClaimId, string GroupId, string Welcome);

public sealed record ConversationInfo(
    string ConversationId,
    string GroupId,
    DirectoryDevice Initiator,
    DirectoryDevice Recipient,
    long CreatedAt,
    string WelcomeMessageId);
