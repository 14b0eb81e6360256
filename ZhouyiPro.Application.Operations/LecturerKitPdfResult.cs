/*
 * Sealed positional record; value equality compares all six members, including CreatedAt and
 * Message.
 */
using System.Text.Json;
using ZhouyiPro.Core;

namespace ZhouyiPro.Application.Operations;

public sealed record LecturerKitPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int MaskedStepCount,
    DateTimeOffset CreatedAt,
    string Message);
