/*
 * Pairs a first-run date with a last-run date as one immutable value.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace RALRANOR.Veresiye;

public sealed record TrialInfo(DateOnly FirstRun, DateOnly LastRun);
