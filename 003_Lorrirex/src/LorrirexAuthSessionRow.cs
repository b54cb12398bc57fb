namespace Lorrirex;

/// <summary>
/// The Row of an Auth session: one property per column in order of declaration. The mapping to
/// <see cref="LorrirexAuthSession"/> lives in here so the layer does not have to know the table.
/// </summary>
public sealed record LorrirexAuthSessionRow
{
   /// <summary>
   /// Mirrors LorrirexAuthSession.SessionId. Non-null strings start empty so a row built without a
   /// value never holds null in a string column.
   /// </summary>
   public string SessionId
   {
      get;
      init;
   } = string.Empty;

   public string UserId
   {
      get;
      init;
   } = string.Empty;

   public string DeviceId
   {
      get;
      init;
   } = string.Empty;

   /// <summary>
   /// Unlike the other non-null strings this one has no empty default, so it stays null unless From
   /// or an initializer sets it.
   /// </summary>
   public string DeviceName
   {
      get;
      init;
   }

   public string RefreshTokenHash
   {
      get;
      init;
   } = string.Empty;

   /// <summary>
   /// Stays null until the refresh token hash has been replaced once. Read it together with
   /// SupersededAt.
   /// </summary>
   public string? PreviousRefreshTokenHash
   {
      get;
      init;
   }

   public DateTimeOffset? SupersededAt
   {
      get;
      init;
   }

   public string AccessTokenHash
   {
      get;
      init;
   } = string.Empty;

   public DateTimeOffset CreatedAt
   {
      get;
      init;
   }

   public DateTimeOffset LastSeenAt
   {
      get;
      init;
   }

   public DateTimeOffset RefreshExpiresAt
   {
      get;
      init;
   }

   /// <summary>
   /// Null means the session is not revoked. RevokedReason is copied as given and not checked
   /// against it.
   /// </summary>
   public DateTimeOffset? RevokedAt
   {
      get;
      init;
   }

   public string? RevokedReason
   {
      get;
      init;
   }

   /// <summary>
   /// Null means no elevated rights. The row never compares this against the clock.
   /// </summary>
   public DateTimeOffset? ElevatedUntil
   {
      get;
      init;
   }

   /// <summary>
   /// Maps the pure Auth session onto a Row, 1:1 (column order: the order of the declarations above).
   /// </summary>
   public static LorrirexAuthSessionRow From(LorrirexAuthSession session)
   {
      // Throws at once instead of failing on the first property read.
      ArgumentNullException.ThrowIfNull(session);

      // Every property is copied as is, with no checks or defaults. Adding a column means adding
      // it here, in ToSession and in the declarations above, or it is silently dropped.
      return new LorrirexAuthSessionRow
      {
         SessionId                 = session.SessionId,
         UserId                    = session.UserId,
         DeviceId                  = session.DeviceId,
         DeviceName                = session.DeviceName,
         RefreshTokenHash          = session.RefreshTokenHash,
         PreviousRefreshTokenHash  = session.PreviousRefreshTokenHash,
         SupersededAt              = session.SupersededAt,
         AccessTokenHash           = session.AccessTokenHash,
         CreatedAt                 = session.CreatedAt,
         LastSeenAt                = session.LastSeenAt,
         RefreshExpiresAt          = session.RefreshExpiresAt,
         RevokedAt                 = session.RevokedAt,
         RevokedReason             = session.RevokedReason,
         ElevatedUntil             = session.ElevatedUntil,
      };
   }

   /// <summary>
   /// The Row back to the pure Auth session, 1:1 (column order: the order of the declarations above).
   /// </summary>
   public LorrirexAuthSession ToSession()
   {
      // Mirror of From. Keep both lists in the same order so the two can be compared line by line.
      return new LorrirexAuthSession
      {
         SessionId                 = this.SessionId,
         UserId                    = this.UserId,
         DeviceId                  = this.DeviceId,
         DeviceName                = this.DeviceName,
         RefreshTokenHash          = this.RefreshTokenHash,
         PreviousRefreshTokenHash  = this.PreviousRefreshTokenHash,
         SupersededAt              = this.SupersededAt,
         AccessTokenHash           = this.AccessTokenHash,
         CreatedAt                 = this.CreatedAt,
         LastSeenAt                = this.LastSeenAt,
         RefreshExpiresAt          = this.RefreshExpiresAt,
         RevokedAt                 = this.RevokedAt,
         RevokedReason             = this.RevokedReason,
         ElevatedUntil             = this.ElevatedUntil,
      };
   }
}
