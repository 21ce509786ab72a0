/*
 * Declares the records exchanged in a differential round: a request carrying the case along with
 * earlier questions and answers, and a result of alternative diagnoses and follow-up questions.
 * Also declares an exception tagged with a kind.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixralio.Core;

namespace Ixralio.Core.Sync;

public sealed record DifferentialIdea(string Diagnosis, string Reason, bool DontMiss, string Fit);
public sealed record DifferentialQuestion(string Question, string Why);

/// <summary>One answer already given - sent back along, so a follow-up round reasons over what is known.</summary>
public sealed record DifferentialAnswer(string Question, string Answer);

/// <summary>
/// LogId may be null, while Credits is part of every result.
/// </summary>
public sealed record DifferentialResult(List<DifferentialIdea> Alternatives,
                                         List<DifferentialQuestion> Questions,
                                         int? LogId, CreditsLeft Credits);

public sealed record DifferentialRequest(
    int PatientId,
    string Complaint,
    IReadOnlyList<string> Findings,
    string Diagnosis,
    string Certainty,
    IReadOnlyList<string> AlreadyAsked,
    IReadOnlyList<DifferentialAnswer> Answers);

/// <summary>
/// Passes the message and the optional inner exception to the Exception base, and keeps the kind
/// separately in Kind.
/// </summary>
public sealed class AiProblem(AiProblemKind kind, string message, Exception? inner = null) : Exception(message, inner)
{
    public AiProblemKind Kind { get; } = kind;
}
