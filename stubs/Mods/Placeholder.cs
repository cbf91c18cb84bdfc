// Stand-in assembly of the card mods.
