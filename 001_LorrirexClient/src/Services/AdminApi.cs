namespace Lorrirex.Client.Services;

/// <summary>
/// Admin API access for the UI. Calls run through the chat service's admin path.
///
/// When a call fails because reauthentication is required, the ConfirmIdentity callback
/// is asked to confirm the user's identity, and on success the call is retried once.
/// </summary>
public sealed class AdminApi
{
	private readonly LorrirexChatService _chat;

	public AdminApi(LorrirexChatService chat)
	{
		_chat = chat ?? throw new ArgumentNullException(nameof(chat));
	}

	/// <summary>
	/// Handler for reauth requests. It receives the method the server asks for, lets the
	/// user confirm, and returns true to retry the admin call.
	/// </summary>
	public Func<string, Task<bool>>? ConfirmIdentity { get; set; }

	/// <summary>
	/// Invoke an admin API call. If the call fails with a reauth requirement, it invokes
	/// ConfirmIdentity and retries on success.
	/// </summary>
	public async Task<T> CallAsync<T>(Func<LorrirexApiClient, ValueTask<T>> call)
	{
		try
		{
			// The first attempt runs without confirmation; only a reauth requirement is caught, so
			// any other failure reaches the caller unchanged.
			return await _chat.RunAdminCallAsync(call);
		}
		catch (LorrirexReauthRequiredException requirement) when (ConfirmIdentity is { } confirm)
		{
			if (!await confirm(requirement.Method))
			{
				// A declined confirmation rethrows the original reauth exception with its stack
				// intact.
				throw;
			}
			// The retry is outside the try, so a second reauth requirement propagates instead of
			// prompting again.
			return await _chat.RunAdminCallAsync(call);
		}
	}

	/// <summary>
	/// Invoke an admin API call that returns no value.
	/// </summary>
	public Task CallAsync(Func<LorrirexApiClient, ValueTask> call)
	{
		return CallAsync(async api =>
		{
			await call(api);
			// The value is a placeholder so the void form can reuse the generic reauth and retry
			// path.
			return true;
		});
	}

	/// <summary>
	/// Establish the elevated session with the given password.
	/// </summary>
	public Task<LorrirexElevation> ElevateAsync(string password)
	{
		// Elevation bypasses the reauth handler, so a reauth requirement here reaches the caller
		// directly.
		return _chat.RunAdminCallAsync(api => api.ElevateAsync(password)).AsTask();
	}
}
