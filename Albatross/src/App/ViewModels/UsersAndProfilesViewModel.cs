using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Albatross.App.Mvvm;
using Albatross.Core.Users;
using Albatross.Core.Security;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// Read-only DTO for the user list: username, display name, profile name and state.
/// </summary>
public sealed record UserRow(
	Guid Id,
	string Username,
	string DisplayName,
	string ProfileName,
	bool IsActive)
{
	public static UserRow From(User user, string profileName) =>
		new UserRow(user.Id, user.Username, user.DisplayName, profileName, user.IsActive);
}

/// <summary>
/// Gestion de perfiles y usuarios.
/// Loads profiles and users from the database, lists them, and supports creating a custom
/// profile with a chosen permission set plus creating new users.
/// </summary>
public sealed class UsersAndProfilesViewModel : ObservableObject
{
	private readonly Func<PesajeDbContext> _createDbContext;
	private readonly IPasswordHasher _hasher;
	private string? _statusMessage;

	// ---- Collections ----
	public ObservableCollection<ProfileRow> Profiles { get; } = new();
	public ObservableCollection<UserRow> Users { get; } = new();
	public ObservableCollection<PermissionOption> AvailablePermissions { get; } =
		new(PermissionCatalog.All.Select(p => new PermissionOption(p)));

	// ---- Input fields (bound by the view) ----
	public string? NewProfileName { get; set; }
	public string? NewUsername { get; set; }
	public string? NewDisplayName { get; set; }
	public ProfileRow? SelectedProfileForNewUser { get; set; }

	public string? StatusMessage
	{
		get => _statusMessage;
		private set => SetProperty(ref _statusMessage, value);
	}

	// ---- Commands ----
	public ICommand LoadCommand { get; }
	public ICommand CreateProfileCommand { get; }

	public UsersAndProfilesViewModel(Func<PesajeDbContext> createDbContext, IPasswordHasher? hasher = null)
	{
		_createDbContext = createDbContext;
		_hasher = hasher ?? new Pbkdf2PasswordHasher();
		LoadCommand = new AsyncRelayCommand(LoadAsync);
		CreateProfileCommand = new AsyncRelayCommand(CreateProfileAsync);
	}

	private async Task LoadAsync()
	{
		// Each load opens its own short-lived context, so rows always come from a fresh query
		// rather than a cached tracker.
		await using var db = _createDbContext();

		var profiles = await db.Profiles.OrderBy(p => p.Name).ToListAsync();
		var users = await db.Users.OrderBy(u => u.Username).ToListAsync();

		// Profiles are loaded first so each user's profile name is a dictionary lookup instead of
		// a query per user.
		var profileNameById = profiles.ToDictionary(p => p.Id, p => p.Name);

		Profiles.Clear();
		foreach (var p in profiles)
			Profiles.Add(ProfileRow.From(p));

		// A user whose profile id has no loaded profile still gets listed, labelled
		// "(desconocido)".
		Users.Clear();
		foreach (var u in users)
			Users.Add(UserRow.From(
				u,
				profileNameById.GetValueOrDefault(u.ProfileId, "(desconocido)")));
	}

	private async Task CreateProfileAsync()
	{
		try
		{
			// An invalid name surfaces as an ArgumentException and ends up in the status message,
			// not as a crash.
			var profile = Profile.CreateCustom(NewProfileName, null);
			foreach (var option in AvailablePermissions.Where(o => o.IsSelected))
				profile.Grant(option.Permission);

			await using var db = _createDbContext();
			db.Profiles.Add(profile);
			await db.SaveChangesAsync();

			StatusMessage = $"Perfil \"{profile.Name}\" creado.";
			// Checkboxes are cleared only after a successful save; on failure the chosen
			// permissions stay selected for a retry.
			foreach (var option in AvailablePermissions)
				option.IsSelected = false;

			// Reloading after the save makes the new profile appear in both lists.
			await LoadAsync();
		}
		catch (Exception ex) when (ex is ArgumentException or DbUpdateException)
		{
			StatusMessage = $"No se pudo crear: {ex.Message}";
		}
	}

	/// <summary>
	/// Creates a new user for the selected profile.
	/// The caller (view) supplies the password; it is passed to User.Create together
	/// with the password hasher.
	/// </summary>
	public async Task CreateUserAsync(string password)
	{
		// Without a selected profile there is no profile id to assign, so nothing is created.
		if (SelectedProfileForNewUser == null)
		{
			StatusMessage = "Seleccione un perfil para el usuario nuevo.";
			return;
		}

		try
		{
			// The plain password goes only to User.Create along with the hasher; this class never
			// stores it.
			var user = User.Create(
				NewUsername!,
				NewDisplayName,
				password,
				SelectedProfileForNewUser.Id,
				_hasher);

			await using var db = _createDbContext();
			db.Users.Add(user);
			await db.SaveChangesAsync();

			StatusMessage = $"Usuario \"{user.Username}\" creado.";
			await LoadAsync();
		}
		catch (Exception ex) when (ex is ArgumentException or DbUpdateException)
		{
			StatusMessage = $"No se pudo crear: {ex.Message}";
		}
	}
}
