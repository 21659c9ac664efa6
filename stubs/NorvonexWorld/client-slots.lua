-- Stand-in for the game client's slot settings, which an install must carry.
return { slots = 3 }
