namespace Alritia.Games
{
    /// <summary>
    /// Durable home for the sign-in token; return null from Load until the user signs in.
    /// </summary>
    public interface ITokenStore
    {
        string Load();

        /// <summary>
        /// Stores the refresh token that Load should return on later runs.
        /// </summary>
        void Save(string refreshToken);
    }
}
