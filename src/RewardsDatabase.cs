/*
 * Keeps one PlayerRecord per player in a LiteDB "players" collection on the server, looked up by
 * Id. A single LiteDatabase is opened on first use and reused. Any load or save failure logs,
 * closes the database and reports failure, so the next call opens the file again. Opening outside
 * a running server throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LiteDB;

namespace Rewards;

public sealed class PlayerRecord
{
	/// <summary>
	/// Holds the normalized platform id and serves as the document key for FindById and Upsert.
	/// </summary>
	public string Id { get; set; } = "";

	public string LastName { get; set; } = "";

	public int ActiveMinutes { get; set; }

	public int ClaimedLevel { get; set; }

	public int Cycle { get; set; } = 1;

	public long NextGrantId { get; set; }

	/// <summary>
	/// Grants stay here until the client acknowledges their id; each join resends every one still
	/// listed.
	/// </summary>
	public List<PendingGrant> PendingGrants { get; set; } = new();
}

public sealed class PendingGrant
{
	public long Id { get; set; }

	public List<GrantItem> Items { get; set; } = new();
}

public sealed class GrantItem
{
	public string Prefab { get; set; } = "";

	public int Amount { get; set; }
}

internal static class RewardsDatabase
{
	private const string Collection = "players";

	/// <summary>
	/// Empty strings and whitespace are stored as is, so the empty defaults round-trip unchanged.
	/// </summary>
	private static readonly BsonMapper Mapper = new()
	{
		EmptyStringToNull = false,
		TrimWhitespace = false
	};

	private static LiteDatabase? _database;

	private static LiteDatabase Open()
	{
		if (ZNet.instance == null || !ZNet.instance.IsServer())
		{
			throw new InvalidOperationException("Database access requires an active server.");
		}

		if (_database is not null)
		{
			return _database;
		}

		Directory.CreateDirectory(RewardsPaths.SavedDataFolder);
		// An existing file under 8192 bytes is refused as empty or truncated; a missing file is
		// left for LiteDB to create.
		if (File.Exists(RewardsPaths.DatabaseFile) && new FileInfo(RewardsPaths.DatabaseFile).Length < 8192)
		{
			throw new InvalidDataException("Existing database is empty or truncated.");
		}

		_database = new LiteDatabase(new ConnectionString { Filename = RewardsPaths.DatabaseFile }, Mapper);
		return _database;
	}

	internal static PlayerRecord? Load(string id)
	{
		try
		{
			PlayerRecord? record = Open().GetCollection<PlayerRecord>(Collection).FindById(id);
			// A player without a stored record gets a fresh default one, so null means only that
			// the database failed.
			return record ?? new PlayerRecord { Id = id };
		}
		catch (Exception error)
		{
			RewardsPlugin.Log.LogError($"[Database] Failed to load {id}: {error.Message}");
			Close();
			return null;
		}
	}

	internal static bool Save(PlayerRecord record)
	{
		try
		{
			Open().GetCollection<PlayerRecord>(Collection).Upsert(record);
			return true;
		}
		catch (Exception error)
		{
			RewardsPlugin.Log.LogError($"[Database] Failed to save {record.Id}: {error.Message}");
			Close();
			return false;
		}
	}

	internal static void Close()
	{
		// The field is cleared before disposing, so even a failing Dispose lets the next Open
		// start a new instance.
		LiteDatabase? database = _database;
		_database = null;
		try
		{
			database?.Dispose();
		}
		catch (Exception error)
		{
			RewardsPlugin.Log.LogError($"[Database] Failed to close: {error.Message}");
		}
	}
}
