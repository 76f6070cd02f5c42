/*
 * Declares the result types of the remote API client. LorlariaRemoteApiException carries a server
 * error code and an optional HTTP status, and IsBillingStop tells whether that code is one of a
 * fixed set of balance and usage-limit codes. LorlariaRemoteExecutionResult bundles the result
 * bytes, job id and timing with optional billing and manufacturing data. The two summary classes
 * are settable bags whose nullable numbers stay null when no value was assigned.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModelingCommands
{
  internal sealed class LorlariaRemoteApiException : Exception
  {
    internal LorlariaRemoteApiException(string code, string message, HttpStatusCode? statusCode = null)
      : base(message)
    {
      // A null code becomes empty, which makes IsBillingStop false.
      Code = code ?? string.Empty;
      StatusCode = statusCode;
    }

    internal string Code { get; }

    internal HttpStatusCode? StatusCode { get; }

    /// <summary>
    /// Compares the code against five billing and limit codes ignoring case, so
    /// "daily_limit_exceeded" also counts as a billing stop.
    /// </summary>
    internal bool IsBillingStop =>
      string.Equals(Code, "INSUFFICIENT_BALANCE", StringComparison.OrdinalIgnoreCase)
      || string.Equals(Code, "USAGE_LIMIT_EXCEEDED", StringComparison.OrdinalIgnoreCase)
      || string.Equals(Code, "DAILY_LIMIT_EXCEEDED", StringComparison.OrdinalIgnoreCase)
      || string.Equals(Code, "WEEKLY_LIMIT_EXCEEDED", StringComparison.OrdinalIgnoreCase)
      || string.Equals(Code, "MONTHLY_LIMIT_EXCEEDED", StringComparison.OrdinalIgnoreCase);
  }

  internal sealed class LorlariaRemoteExecutionResult
  {
    internal LorlariaRemoteExecutionResult(
      byte[] resultBytes,
      string jobId,
      DateTime? startedAtUtc,
      DateTime? finishedAtUtc,
      LorlariaRemoteBillingSummary billing,
      LorlariaRemoteManufacturingStats manufacturingStats)
    {
      // Null bytes and a null job id are replaced with empty values, so ResultBytes.Length and
      // JobId can be read without null checks; Billing and ManufacturingStats are kept as passed
      // and may be null.
      ResultBytes = resultBytes ?? Array.Empty<byte>();
      JobId = jobId ?? string.Empty;
      StartedAtUtc = startedAtUtc;
      FinishedAtUtc = finishedAtUtc;
      Billing = billing;
      ManufacturingStats = manufacturingStats;
    }

    internal byte[] ResultBytes { get; }

    internal string JobId { get; }

    internal DateTime? StartedAtUtc { get; }

    internal DateTime? FinishedAtUtc { get; }

    internal LorlariaRemoteBillingSummary Billing { get; }

    internal LorlariaRemoteManufacturingStats ManufacturingStats { get; }
  }

  internal sealed class LorlariaRemoteBillingSummary
  {
    /// <summary>
    /// Numeric fields are nullable so an unset value stays distinct from zero; the string fields
    /// default to empty instead of null.
    /// </summary>
    internal double? MeteredArea { get; set; }

    internal double? ActualCostUsd { get; set; }

    internal string Currency { get; set; } = string.Empty;

    internal string MeteredAreaText { get; set; } = string.Empty;

    internal string ActualCostText { get; set; } = string.Empty;

    internal string Status { get; set; } = string.Empty;

    internal string Message { get; set; } = string.Empty;
  }

  internal sealed class LorlariaRemoteManufacturingStats
  {
    /// <summary>
    /// Every member is nullable and starts as null, so each one has to be checked for a value
    /// before use.
    /// </summary>
    internal double? WeldLengthMeters { get; set; }

    internal double? BendKnifeCount { get; set; }

    internal double? GrooveCount { get; set; }

    internal double? GrooveLengthMeters { get; set; }

    internal bool? HasArcBoard { get; set; }

    internal double? BlankLengthMeters { get; set; }

    internal double? BlankWidthMeters { get; set; }

    internal double? BlankAreaSquareMeters { get; set; }

    internal double? UsableAreaSquareMeters { get; set; }

    internal double? PricingAreaSquareMeters { get; set; }
  }
}
