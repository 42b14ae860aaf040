namespace DrainVent;
