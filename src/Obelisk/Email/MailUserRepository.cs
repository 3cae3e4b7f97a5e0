/*
 * Stores mail user accounts in one collection reached through DbCentre and handles password
 * hashing and login lockout for them. The username, email and create paths, and the two exists
 * checks built on them, let exceptions reach the caller, while the other data methods return null,
 * an empty list or false. UpdateLoginInfoAsync loads the user by id, then increments the failure
 * count in the database and writes a lock time once the count reaches five, and
 * UpdatePasswordAsync clears both. HashPassword and VerifyPassword are static and share the
 * salt:hash string format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using TorroZo.Common.Global;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Obelisk.Email;

/// <summary>
/// Repository for MailUser data access operations
/// </summary>
public class MailUserRepository : DataRepository
{
	public MailUserRepository(OeCore oeCore) : base(oeCore) { }

	/// <summary>
	/// Gets a mail user by ID
	/// </summary>
	public async Task<MailUser> GetByIdAsync(string id, CancellationToken cancellationToken = default)
	{
		try
		{
			var collection = DbCentre.GetCollection<MailUser>();
			return await new MongoQuery<MailUser>(collection)
				.Query(u => u.Id.ToString() == id)
				.FirstOrDefaultAsync();
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Gets a mail user by username
	/// </summary>
	public async Task<MailUser> GetByUsernameAsync(string username, CancellationToken cancellationToken = default)
	{
		try
		{
			var collection = DbCentre.GetCollection<MailUser>();
			return await new MongoQuery<MailUser>(collection)
				.Query(u => u.Username == username)
				.FirstOrDefaultAsync();
		}
		catch (Exception)
		{
			// Rethrowing keeps a failed lookup distinct from a null result, which means that no
			// user has this name.
			throw;
		}
	}

	/// <summary>
	/// Gets a mail user by email address
	/// </summary>
	public async Task<MailUser> GetByEmailAsync(string email, CancellationToken cancellationToken = default)
	{
		try
		{
			var collection = DbCentre.GetCollection<MailUser>();
			return await new MongoQuery<MailUser>(collection)
				.Query(u => u.EmailAddress == email)
				.FirstOrDefaultAsync();
		}
		catch (Exception)
		{
			throw;
		}
	}

	/// <summary>
	/// Gets all mail users
	/// </summary>
	public async Task<IEnumerable<MailUser>> GetAllAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			var collection = DbCentre.GetCollection<MailUser>();
			return await new MongoQuery<MailUser>(collection)
				.Query(u => true)
				.ToListAsync();
		}
		catch (Exception)
		{
			return Enumerable.Empty<MailUser>();
		}
	}

	/// <summary>
	/// Creates a new mail user
	/// </summary>
	public async Task<string> CreateAsync(MailUser user, CancellationToken cancellationToken = default)
	{
		try
		{
			// CreatedDate is set on the passed object before the insert, replacing any value the
			// caller gave.
			user.CreatedDate = DateTime.UtcNow;

			var collection = DbCentre.GetCollection<MailUser>();
			var insertResult = await new MongoQuery<MailUser>(collection).InsertOneAsync(user);
			return insertResult.Id.ToString();
		}
		catch (Exception)
		{
			throw;
		}
	}

	/// <summary>
	/// Updates an existing mail user
	/// </summary>
	public async Task<bool> UpdateAsync(MailUser user, CancellationToken cancellationToken = default)
	{
		try
		{
			// password_hash, username and the created date are not in this set, so a general
			// update never changes them, and passwords go through UpdatePasswordAsync instead.
			var updateData = new Dictionary<string, object>
			{
				["email_address"] = user.EmailAddress,
				["display_name"] = user.DisplayName,
				["is_active"] = user.IsActive,
				["is_admin"] = user.IsAdmin,
				["account_locked_until"] = user.AccountLockedUntil,
				["failed_login_attempts"] = user.FailedLoginAttempts,
				["last_login_date"] = user.LastLoginDate
			};

			var collection = DbCentre.GetCollection<MailUser>();
			var updateResult = await new MongoQuery<MailUser>(collection)
				.Query(u => u.Id == user.Id)
				.UpdateOneAsync(updateData);

			return updateResult.ModifiedCount > 0;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Updates user password
	/// </summary>
	public async Task<bool> UpdatePasswordAsync(string userId, string newPasswordHash, CancellationToken cancellationToken = default)
	{
		try
		{
			// Setting a new password also zeroes the failure count and removes the lock, which
			// ends any lockout in force.
			var updateData = new Dictionary<string, object>
			{
				["password_hash"] = newPasswordHash,
				["failed_login_attempts"] = 0,
				["account_locked_until"] = null
			};

			var collection = DbCentre.GetCollection<MailUser>();
			var updateResult = await new MongoQuery<MailUser>(collection)
				.Query(u => u.Id.ToString() == userId)
				.UpdateOneAsync(updateData);

			return updateResult.ModifiedCount > 0;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Records login attempt (success or failure)
	/// </summary>
	public async Task<bool> UpdateLoginInfoAsync(string userId, bool loginSuccessful, CancellationToken cancellationToken = default)
	{
		try
		{
			// The load confirms that the id exists and supplies the typed Id that the increment
			// filter matches on, and an unknown id returns false without any write.
			var user = await GetByIdAsync(userId, cancellationToken);
			if (user == null)
			{
				return false;
			}

			var updateData = new Dictionary<string, object>();

			// A success records the time and resets the counter and the lock, all in the single
			// update further down.
			if (loginSuccessful)
			{
				updateData["last_login_date"] = DateTime.UtcNow;
				updateData["failed_login_attempts"] = 0;
				updateData["account_locked_until"] = null;
			}
			else
			{
				// The count is raised in the database and read back, so failures recorded at the
				// same time each add one.
				var counted = await DbCentre.GetCollection<MailUser>().FindOneAndUpdateAsync(
					u => u.Id == user.Id,
					Builders<MailUser>.Update.Inc(u => u.FailedLoginAttempts, 1),
					new FindOneAndUpdateOptions<MailUser> { ReturnDocument = ReturnDocument.After },
					cancellationToken);
				// If the user is deleted between the load and the increment, counted is null,
				// reading it throws, and the method returns false.
				var failedAttempts = counted.FailedLoginAttempts;

				// Lock account after 5 failed attempts for 30 minutes
				if (failedAttempts >= 5)
				{
					// Four failures leave the count at 4 and return true with no lock, while the
					// fifth raises it to 5 and locks until now plus 30 minutes. Each later failure
					// keeps incrementing the count and moves the lock to 30 minutes after that
					// failure.
					updateData["account_locked_until"] = DateTime.UtcNow.AddMinutes(30);
				}
				else
				{
					// Below the limit the increment has already stored everything needed, so no
					// second write is made.
					return true;
				}
			}

			var collection = DbCentre.GetCollection<MailUser>();
			var updateResult = await new MongoQuery<MailUser>(collection)
				.Query(u => u.Id.ToString() == userId)
				.UpdateOneAsync(updateData);

			// On the lock path this is true when the new lock time was written, and on the success
			// path when any of the three fields changed.
			return updateResult.ModifiedCount > 0;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Deletes a mail user
	/// </summary>
	public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
	{
		try
		{
			var collection = DbCentre.GetCollection<MailUser>();
			var result = await new MongoQuery<MailUser>(collection)
				.Query(u => u.Id.ToString() == id)
				.DeleteOneAsync();

			return result.DeletedCount > 0;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Checks if username exists
	/// </summary>
	public async Task<bool> UsernameExistsAsync(string username, CancellationToken cancellationToken = default)
	{
		try
		{
			var user = await GetByUsernameAsync(username, cancellationToken);
			return user != null;
		}
		catch (Exception)
		{
			// A lookup error reaches the caller rather than reporting that the name is free.
			throw;
		}
	}

	/// <summary>
	/// Checks if email exists
	/// </summary>
	public async Task<bool> EmailExistsAsync(string email, CancellationToken cancellationToken = default)
	{
		try
		{
			var user = await GetByEmailAsync(email, cancellationToken);
			return user != null;
		}
		catch (Exception)
		{
			throw;
		}
	}

	/// <summary>
	/// Hash password using PBKDF2
	/// </summary>
	public static string HashPassword(string password, string salt = null)
	{
		// A null salt gets a fresh random one, while VerifyPassword passes in the stored salt so
		// that the same derivation is repeated.
		salt ??= GenerateSalt();
		// PBKDF2 with SHA-256 and 10000 iterations, keyed with the UTF-8 bytes of the salt text
		// itself rather than Base64-decoded bytes.
		var pbkdf2 = new global::System.Security.Cryptography.Rfc2898DeriveBytes(password,
			global::System.Text.Encoding.UTF8.GetBytes(salt),
			10000,
			global::System.Security.Cryptography.HashAlgorithmName.SHA256);

		var hash = Convert.ToBase64String(pbkdf2.GetBytes(32));
		// Base64 has no colon, so a generated value splits into exactly two parts: a 24-character
		// salt and a 44-character hash from the 32 derived bytes.
		return $"{salt}:{hash}";
	}

	/// <summary>
	/// Verify password against hash
	/// </summary>
	public static bool VerifyPassword(string password, string hashWithSalt)
	{
		try
		{
			// A null input throws and lands in the catch, so it returns false like any other
			// malformed value. A salt containing a colon gives more than two parts and also fails.
			var parts = hashWithSalt.Split(':');
			if (parts.Length != 2) return false;

			var salt = parts[0];
			var hash = parts[1];

			// Rehashing with the stored salt reproduces the stored hash only when the password is
			// the same.
			var computedHash = HashPassword(password, salt).Split(':')[1];
			return computedHash == hash;
		}
		catch
		{
			return false;
		}
	}

	private static string GenerateSalt()
	{
		// Sixteen bytes from the cryptographic generator encode to a 24-character Base64 string,
		// and that text becomes the salt.
		var saltBytes = new byte[16];
		using var rng = global::System.Security.Cryptography.RandomNumberGenerator.Create();
		rng.GetBytes(saltBytes);
		return Convert.ToBase64String(saltBytes);
	}
}
