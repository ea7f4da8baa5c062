// Stand-in assembly for the engine and outside libraries (filled per library folder).
