namespace SimpleLog
{
    /// <summary>
    /// Les differents niveaux de log possibles
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Tout ce qui est erreur bloquante et erreur utilisateur fonctionnelle
        /// </summary>
        ERROR = 0,
        /// <summary>
        /// Tout ce qui est warning détecté dans le code
        /// </summary>
        WARN = 1,
        /// <summary>
        /// Ce qui concerne l'information importante liée aux évènements de l'app
        /// </summary>
        INFO = 2,
        /// <summary>
        /// Niveau de log pour le debug de la log
        /// </summary>
        DEBUG = 3,
        /// <summary>
        /// Niveau le plus précis et verbeux pour le tracing du code
        /// </summary>
        TRACE = 4,
        /// <summary>
        /// Niveau de logs utilisé pour la rotation des logs
        /// </summary>
        SWAP = -1,
    }
}
