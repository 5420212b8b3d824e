namespace VisualItemSpawner.Multiplayer
{
    using System;
    using VisualItemSpawner.Spawning;

    /// <summary>
    /// Decides what a player who is not an admin may ask for once the server has been opened with
    /// <c>AllowNonAdminItems</c> or <c>AllowNonAdminCreatures</c>. The two permissions are independent and an
    /// administrator always passes, so opening items never implies opening creatures.
    /// </summary>
    public sealed class SpawnAccessPolicy
    {
        /// <summary>Whether a non-admin may spawn non-creature objects.</summary>
        public bool AllowNonAdminItems { get; set; }

        /// <summary>Whether a non-admin may spawn creatures.</summary>
        public bool AllowNonAdminCreatures { get; set; }

        /// <summary>The most of one item a non-admin may request at a time.</summary>
        public int NonAdminMaxQuantityPerRequest { get; set; } = VisProtocol.DefaultNonAdminMaxQuantityPerRequest;

        /// <summary>The highest creature level a non-admin may request.</summary>
        public int NonAdminMaxCreatureLevel { get; set; } = VisProtocol.DefaultNonAdminMaxCreatureLevel;

        /// <summary>
        /// Whether a player of the given privilege may be granted something of <paramref name="kind"/>.
        /// </summary>
        /// <remarks>
        /// Anything that is not a creature is treated as an item.
        /// </remarks>
        public bool IsKindAllowed(bool isAdmin, SpawnKind kind)
        {
            // An administrator is never limited by either flag, so both flags only ever widen what
            // non-admins get.
            if (isAdmin)
            {
                return true;
            }

            // Every kind other than Creature falls to the item flag, so a newly added kind is
            // governed by AllowNonAdminItems until it gets a case of its own.
            switch (kind)
            {
                case SpawnKind.Creature:
                    return AllowNonAdminCreatures;
                default:
                    return AllowNonAdminItems;
            }
        }

        /// <summary>
        /// The largest quantity this requester may ask for in one request. An administrator keeps the caller's
        /// configured cap; anyone else is held to the configured non-admin limit so a granted permission cannot
        /// be used to pull hundreds of stacks of something.
        /// </summary>
        /// <remarks>
        /// <paramref name="adminCap"/> is sanitised in its own right, so the result is at least one even when this
        /// is called directly rather than through a settings object that has already clamped it.
        /// </remarks>
        public int QuantityCap(bool isAdmin, int adminCap)
        {
            // A zero or negative admin cap becomes one, so neither branch can return less than
            // one.
            int admin = adminCap < 1 ? 1 : adminCap;
            if (isAdmin)
            {
                return admin;
            }

            // The non-admin limit is clamped to 1..1000 and then kept no higher than the admin
            // cap. For example, an admin cap of 10 with a non-admin limit of 20 yields 10.
            int nonAdmin = NonAdminMaxQuantityPerRequest;
            if (nonAdmin < 1)
            {
                nonAdmin = 1;
            }

            if (nonAdmin > VisProtocol.AbsoluteMaxQuantity)
            {
                nonAdmin = VisProtocol.AbsoluteMaxQuantity;
            }

            return Math.Min(admin, nonAdmin);
        }

        /// <summary>
        /// The highest creature level this requester may ask for. An administrator keeps the caller's configured
        /// cap; a non-admin is held to the configured non-admin level limit.
        /// </summary>
        /// <remarks>
        /// <paramref name="adminCap"/> is sanitised in its own right, so the result is at least one even when this
        /// is called directly rather than through a settings object that has already clamped it.
        /// </remarks>
        public int CreatureLevelCap(bool isAdmin, int adminCap)
        {
            // As with quantity, a cap below one is raised to one before either branch uses it.
            int admin = adminCap < 1 ? 1 : adminCap;
            if (isAdmin)
            {
                return admin;
            }

            // The non-admin level is clamped to 1..50 and never exceeds the admin cap. For
            // example, an admin cap of 3 with a non-admin level of 5 yields 3.
            int nonAdmin = NonAdminMaxCreatureLevel;
            if (nonAdmin < 1)
            {
                nonAdmin = 1;
            }

            if (nonAdmin > VisProtocol.AbsoluteMaxCreatureLevel)
            {
                nonAdmin = VisProtocol.AbsoluteMaxCreatureLevel;
            }

            return Math.Min(admin, nonAdmin);
        }
    }
}
