/*
 * Logs, for one battery, the help text that applies when its charge test cannot run, as a fixed
 * sequence of string-resource-style names. The caller passes the reason as a
 * BAT_CHARGE_TEST_HELP_MESSAGE value and the battery slot as a byte. The switch picks the block
 * for the reason, and inside most blocks the slot picks third, secondary or primary names. Each
 * chosen name is sent to DebugPrint and then, in the same order, to WriteDebugLogs, with a
 * "ShowForBattery[n]: " prefix. The method keeps no state of its own and returns nothing.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace BatteryTest
{
    partial class Program
    {
        /// <summary>
        /// Adds nothing to the test result; it only emits log lines. BatteryIndex is a byte, so it
        /// ranges 0 to 255. Only 1 and 2 get their own wording, and every other value, including 0,
        /// takes the primary-battery names. A reason outside the seven handled cases matches no
        /// case and produces no output, because the switch has no default. The names are passed as
        /// literal text, and this method does no lookup or translation on them.
        /// </summary>
        private void LogChargeTestDisabledStringMessages(BAT_CHARGE_TEST_HELP_MESSAGE BattMsgToDisplay, byte BatteryIndex)
        {
            // Each case writes a header-style reason name and a specific reason name first, then a
            // steps header, the action names, and a retest name. One exception is the AC power
            // case, which writes only two names.
            switch (BattMsgToDisplay)
            {
                // The AC-adapter case is the only one that ignores the slot for wording. All
                // batteries get the same two names, and BatteryIndex appears only inside the
                // brackets of the prefix.
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_AC_POWER_ON:

                    // The byte is turned into decimal text by string concatenation. For example,
                    // BatteryIndex 1 gives "ShowForBattery[1]: STR_HELP_AC_ADAPTER_CONNECT".
                    DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_HELP_AC_ADAPTER_CONNECT");

                    DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                    // The same two lines are repeated through WriteDebugLogs after both DebugPrint
                    // calls. A name added to one sink needs adding to the other at the matching
                    // position, or the two outputs stop agreeing.
                    WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_HELP_AC_ADAPTER_CONNECT");
                    WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    break;

                // The temperature case has three parallel branches that differ only in the THIRD,
                // SECONDARY or PRIMARY part of the first two names. The last three names are
                // shared by all slots.
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_CHARGE_TEMP:
                    // Slot 2 is tested first, then slot 1, and anything else falls to the primary
                    // branch. Because of that order, adding a fourth slot needs its own test
                    // placed before the final else, or it would log primary wording.
                    if (2 == BatteryIndex)
                    {
                        // For slot 2 this block makes five DebugPrint calls and then five
                        // WriteDebugLogs calls, ten calls in all. The first output line reads
                        // "ShowForBattery[2]: STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS".
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_TEMP_EXCEEDED");

                        // The shared step names follow the specific reason: steps header,
                        // unplug-and-shutdown, then retest. The same three appear unchanged in the
                        // secondary and primary branches below.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_UNPLUG_AC_ADAPTER_AND_SHUTDOWN");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                        // This second pass repeats the five names in the same order for the other
                        // log sink.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_TEMP_EXCEEDED");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_UNPLUG_AC_ADAPTER_AND_SHUTDOWN");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    else if (1 == BatteryIndex)
                    {
                        // This branch is reached only when BatteryIndex equals exactly 1, and it
                        // is the secondary counterpart of the block above.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_TEMP_EXCEEDED");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_UNPLUG_AC_ADAPTER_AND_SHUTDOWN");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                        // This mirrors the five DebugPrint names above, in the same order, through
                        // WriteDebugLogs.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_TEMP_EXCEEDED");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_UNPLUG_AC_ADAPTER_AND_SHUTDOWN");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    else
                    {
                        // The fallback takes slot 0 and also any value from 3 to 255. For example,
                        // BatteryIndex 5 logs "ShowForBattery[5]:
                        // STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS", so the bracket shows the
                        // real index while the wording says primary.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_TEMP_EXCEEDED");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_UNPLUG_AC_ADAPTER_AND_SHUTDOWN");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                        // This mirrors the primary names through WriteDebugLogs, five lines in the
                        // same order as the DebugPrint pass.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_TEMP_EXCEEDED");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_UNPLUG_AC_ADAPTER_AND_SHUTDOWN");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    // Ends the temperature case. Without it C# would not compile, because it
                    // forbids falling into the next case.
                    break;

                // The full-charge case writes six names per sink instead of five. The discharge
                // name comes before retest, and a per-slot replace name comes after it.
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_FULL_CHARGE_STATUS:
                    // The same slot split applies here: 2 for third, 1 for secondary, anything
                    // else for primary.
                    if (2 == BatteryIndex)
                    {
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS");
                        // The second name is the only one that differs from the close-to-full case
                        // further down. The other five names in each branch match that case
                        // exactly.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_FULLY_CHARGED");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_DISCHARGE");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        // The replace name is written last, after the retest name, so it is the
                        // final line of the block in both sinks.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_REPLACE");

                        // Mirrors the six third-battery names. For slot 2 the block makes twelve
                        // logging calls in all, six per sink.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_FULLY_CHARGED");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_DISCHARGE");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_REPLACE");
                    }
                    else if (1 == BatteryIndex)
                    {
                        // For the secondary slot, the discharge and replace names also carry
                        // SECONDARY, not just the reason lines.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_FULLY_CHARGED");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_DISCHARGE");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_REPLACE");

                        // The WriteDebugLogs copy of the six secondary names, in the same order.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_FULLY_CHARGED");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_DISCHARGE");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_REPLACE");
                    }
                    else
                    {
                        // Primary fallback for full charge, covering slot 0 and every index other
                        // than 1 and 2.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_FULLY_CHARGED");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_DISCHARGE");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_REPLACE");

                        // Mirrors the six primary names for the second sink.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_FULLY_CHARGED");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_DISCHARGE");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_REPLACE");
                    }
                    // Ends the full-charge case.
                    break;

                // Close-to-full-charge uses the same six-name layout and the same discharge,
                // retest and replace names as the full-charge case. Only the second name differs,
                // ending in CLOSE_TO_FULLY_CHARGED.
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_CLOSE_FULL_CHARGE:
                    // Third-slot branch, matched only when BatteryIndex is 2.
                    if (2 == BatteryIndex)
                    {
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS");
                        // This second name is the one that separates this case from the
                        // full-charge case.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_CLOSE_TO_FULLY_CHARGED");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_DISCHARGE");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_REPLACE");

                        // Six matching WriteDebugLogs calls follow the six DebugPrint calls.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_CLOSE_TO_FULLY_CHARGED");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_DISCHARGE");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_REPLACE");
                    }
                    else if (1 == BatteryIndex)
                    {
                        // Secondary branch for close-to-full, matched only when BatteryIndex is 1.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_CLOSE_TO_FULLY_CHARGED");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_DISCHARGE");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_REPLACE");

                        // The second-sink copy of the secondary names.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_CLOSE_TO_FULLY_CHARGED");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_DISCHARGE");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_REPLACE");
                    }
                    else
                    {
                        // Primary fallback, taken for 0 and for any index other than 1 or 2.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_CLOSE_TO_FULLY_CHARGED");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_DISCHARGE");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_REPLACE");

                        // Mirrors the primary close-to-full names, in the same order.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_CLOSE_TO_FULLY_CHARGED");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_DISCHARGE");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_REPLACE");
                    }
                    // Ends the close-to-full case.
                    break;

                // In the adapter case, despite the value being named ADAPTER_OK, every branch logs
                // the not-OK and replace-adapter names. Only the first name changes with the slot;
                // the adapter lines are the same for all batteries.
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_ADAPTER_OK:
                    // The branching here affects only the reason header name, because the
                    // remaining four names are shared.
                    if (2 == BatteryIndex)
                    {
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS");
                        // This adapter name has no THIRD, SECONDARY or PRIMARY part, so it reads
                        // the same for every slot.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_AC_ADAPTER_NOT_OK");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_AC_ADAPTER_REPLACE");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                        // The second-sink copy, five names in the same order.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_AC_ADAPTER_NOT_OK");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_AC_ADAPTER_REPLACE");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    else if (1 == BatteryIndex)
                    {
                        // Secondary branch: only the first name carries SECONDARY.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_AC_ADAPTER_NOT_OK");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_AC_ADAPTER_REPLACE");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                        // Mirrors the secondary adapter names for WriteDebugLogs.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_AC_ADAPTER_NOT_OK");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_AC_ADAPTER_REPLACE");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    else
                    {
                        // Primary fallback for the adapter case, covering 0 and any index other
                        // than 1 or 2.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_AC_ADAPTER_NOT_OK");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_AC_ADAPTER_REPLACE");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                        // Mirrors the primary adapter names, five lines in the same order.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_AC_ADAPTER_NOT_OK");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_AC_ADAPTER_REPLACE");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    // Ends the adapter case.
                    break;

                // The deep-discharge case, with the enum member spelled as it stands. The action
                // name here is a per-slot request to charge, not a discharge.
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_DEEP_DISHARGE:
                    // Third-slot branch, matched only for BatteryIndex 2.
                    if (2 == BatteryIndex)
                    {
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_DEEP_DISCHARGED");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        // The charge-request name is per slot, unlike the shared step and retest
                        // names around it.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_REQUEST_CHARGE");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                        // The second-sink copy of the five third-battery names.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_DEEP_DISCHARGED");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_REQUEST_CHARGE");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    else if (1 == BatteryIndex)
                    {
                        // Secondary deep-discharge branch, matched only for BatteryIndex 1.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_DEEP_DISCHARGED");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_REQUEST_CHARGE");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                        // Mirrors the secondary names for WriteDebugLogs.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_DEEP_DISCHARGED");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_REQUEST_CHARGE");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    else
                    {
                        // Primary fallback for deep discharge, covering 0 and every other index.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_DEEP_DISCHARGED");

                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_REQUEST_CHARGE");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                        // Second-sink copy of the primary deep-discharge names.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_DEEP_DISCHARGED");

                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_REQUEST_CHARGE");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }

                    // Ends the deep-discharge case.
                    break;

                // The battery-care case puts a shared care-function name where other cases put a
                // per-slot reason. The action is a per-slot 30-minute discharge name, still
                // followed by the shared retest name.
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE:
                    // Third-slot branch, matched only for BatteryIndex 2.
                    if (2 == BatteryIndex)
                    {
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS");
                        // This care-function name is the same text in all three branches; only the
                        // reason header and the discharge name vary.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_CARE_FUNCTION_HELP_1");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_DISCHARGE_30M");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                        // The five names are repeated in the same order for WriteDebugLogs.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_CARE_FUNCTION_HELP_1");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_THIRD_BATTERY_DISCHARGE_30M");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    else if (1 == BatteryIndex)
                    {
                        // Secondary branch for the care case, matched only when BatteryIndex is 1.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_CARE_FUNCTION_HELP_1");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_DISCHARGE_30M");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                        // Mirrors the secondary care names in the second sink.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_CARE_FUNCTION_HELP_1");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_SECONDARY_BATTERY_DISCHARGE_30M");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    else
                    {
                        // Primary fallback for the care case. For example, BatteryIndex 0 ends
                        // with "ShowForBattery[0]: STR_BATTERY_RETEST_WITH_BATTERYCHECK" in both
                        // sinks.
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_CARE_FUNCTION_HELP_1");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_DISCHARGE_30M");
                        DebugPrint("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");

                        // Second-sink copy of the primary care names.
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_UNABLE_TO_TEST_REASONS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_CARE_FUNCTION_HELP_1");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_PERFORM_STEPS");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_PRIMARY_BATTERY_DISCHARGE_30M");
                        WriteDebugLogs("ShowForBattery[" + BatteryIndex + "]: " + "STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    // Last break. A reason value not listed in these seven cases skips the switch
                    // entirely and logs nothing.
                    break;
            }
        }
    }
}
