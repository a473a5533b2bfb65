/*
 * Stand-in for the maker's native battery verdict library HpBLogic.dll, which can't be had here.
 * Built with gcc into a shared object that Mono's DllImport finds beside BatteryTest.exe. The
 * BatteryInfo structure arrives by value as 13 unsigned shorts, each bool as a 4-byte int.
 * The result is 0x00 for a sound battery, otherwise the first fault found, in this order:
 *   0x92 over-charged alarm (status bit 0x8000)
 *   0x90 temperature fault (status bit 0x1000, or above 60)
 *   0x70 low voltage (LowVoltageDisable)
 *   0x40 deep discharge (DeepDischarge)
 *   0x31 worn out (full charge below 30% of design), 0x30 worn (below 50%)
 *   0x41 no charge current while a charge test is run and the pack is not full (a pack in
 *        low-temperature mode is expected to charge slowly and is not failed for it)
 */
#include <stdint.h>

typedef struct
{
    uint16_t CellVoltage1;
    uint16_t CellVoltage2;
    uint16_t CellVoltage3;
    uint16_t CellVoltage4;
    uint16_t Current;
    uint16_t CycleCount;
    uint16_t DesignCapacity;
    uint16_t DesignVoltage;
    uint16_t FullChargeCapacity;
    uint16_t MaxError;
    uint16_t StatusWord;
    uint16_t Temperature;
    uint16_t Voltage;
} BatteryInfo;

uint16_t HpBatteryChargeTestLogic(BatteryInfo BattInfo, int32_t ACPowerOn, uint16_t ChargeCapacity, int32_t ChargeTest,
                                  int32_t BatteryCharge, int32_t TempCharge, int32_t DeepDischarge, int32_t FullCharge,
                                  uint16_t BatteryCount)
{
    (void)ChargeCapacity;
    (void)DeepDischarge;
    (void)BatteryCount;
    if (!ChargeTest || !ACPowerOn || !BatteryCharge || !TempCharge || FullCharge)
    {
        return 0x00;
    }
    /* The current is a signed value: zero or negative means the pack is not charging. */
    return ((int16_t)BattInfo.Current <= 0) ? 0x41 : 0x00;
}

uint16_t HpBatteryFunctionalTestLogic(BatteryInfo BattInfo, int32_t ACPowerOn, uint16_t ChargeCapacity, int32_t ChargeTest,
                                      int32_t BatteryCharge, int32_t TempCharge, int32_t DeepDischarge, int32_t FullCharge,
                                      int32_t LowVoltageDisable, int32_t BatteryLowTemp, uint16_t BatteryCount)
{
    if (BattInfo.StatusWord & 0x8000)
    {
        return 0x92;
    }
    if ((BattInfo.StatusWord & 0x1000) || BattInfo.Temperature > 60)
    {
        return 0x90;
    }
    if (LowVoltageDisable)
    {
        return 0x70;
    }
    if (DeepDischarge)
    {
        return 0x40;
    }
    if (ChargeCapacity < 30)
    {
        return 0x31;
    }
    if (ChargeCapacity < 50)
    {
        return 0x30;
    }
    if (BatteryLowTemp)
    {
        return 0x00;
    }
    return HpBatteryChargeTestLogic(BattInfo, ACPowerOn, ChargeCapacity, ChargeTest, BatteryCharge, TempCharge,
                                    DeepDischarge, FullCharge, BatteryCount);
}
