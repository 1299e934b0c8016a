using System;
using System.Collections.Generic;
using GI_Subtitles.Services.Assist;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Stamina;

namespace GI_Subtitles.Services.Today;

/// <summary>One pool on the recommended panel: its name, the current view, when it is full and when it was read.</summary>
public sealed record TodayStamina(
    string PoolName,
    int Value,
    int Max,
    TodayStaminaState State,
    DateTimeOffset FullAt,
    DateTimeOffset ReadAt,
    TodayReserve Reserve,
    string TimerUrl);

/// <summary>The daily and weekly reset instants for one server.</summary>
public sealed record TodayResets(
    DateTimeOffset Daily,
    DateTimeOffset Weekly,
    DayOfWeek WeeklyDay,
    string ServerName);

/// <summary>One farm phase: when it next changes and where to read the full table.</summary>
public sealed record TodayPeriod(string Kind, string Title, string Label, DateTimeOffset EndsAt, string Url);

/// <summary>One "last confirmed" entry.</summary>
public sealed record TodaySeen(string ReaderId, string? Value, DateTimeOffset SeenAt);

/// <summary>Everything the card reads, as one snapshot.</summary>
public sealed record TodayInputs(
    GameManifest Game,
    DateTimeOffset Now,
    string ServerId,
    bool StaminaOn,
    StaminaReading? Reading,
    DateTimeOffset? SeenAt,
    IReadOnlyList<WeekPeriod> Periods,
    IReadOnlyList<AssistStoredReading> Read,
    FarmCardModel? Farm,
    string UiLanguage);
