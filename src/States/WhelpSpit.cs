namespace VoidLemurian.States {
  // The whelp's Void Spit: the same homing bolt as FireVoidBolt, at its own coefficient.
  public class WhelpSpit : FireVoidBolt {
    public static new float damageCoefficient = 2f;

    protected override float DamageCoefficient => damageCoefficient;
  }
}
