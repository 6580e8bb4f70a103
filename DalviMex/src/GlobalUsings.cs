global using static DalviMex.DalviMex;
