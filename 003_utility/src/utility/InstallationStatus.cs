/*
 * Status values reported while installing or uninstalling components: overall results, install and
 * uninstall outcomes, and the step currently in progress. Members carry no explicit values, so
 * inserting one in the middle shifts the integer of every member after it.
 */
namespace Utility
{
    public enum InstallationStatus
    {
        success,
        failure,
        /// <summary>
        /// These two members name specific exit codes as warnings, kept apart from plain success
        /// and failure.
        /// </summary>
        warning_exit_code_3010,
        warning_exit_code_2,

        Install_success,
        Install_failure,

        Uninstall_success,
        Uninstall_failure,

        /// <summary>
        /// From here on, members name a step in progress, such as checking options, downloading,
        /// extracting, installing or uninstalling a component.
        /// </summary>
        Checking_options,
        Installing_agent,
        Downloading_another_installer_file,
        Uninstalling_agent,
        Copying_agent_dist_directory,
        Downloading_installer_file,
        Downloading_MySQL_installer_file,
        Extracting_installer_file,

        Installing_Internet_Information_Services,
        Installing_third_party_components,
        Installing_Configuration_and_Process_servers,
        Installing_ASR_Provider,
        Installing_master_target_server,
        Installing_Azure_Recovery_Service_Agent,
        Registering_with_Site_Recovery,

        Uninstalling_Azure_Recovery_Services_Agent,
        Uninstalling_ASR_Mobility_Service,
        Uninstalling_ASR_Provider, 
        Uninstalling_ASR_Configuration_Server,
        Uninstalling_ASR_Configuration_Server_Dependencies,
        Uninstalling_MySQL_Server,
        Installing_ASR_agent,
        Registering_with_Configuration_Server,
        Installing_DMA,
        Uninstalling_DMA,

        Installing_RiverMeadow_agent,
        Uninstalling_RiverMeadow_agent,
        /// <summary>
        /// Reported when the component is found to be present before installing.
        /// </summary>
        AlreadyInstalled
    }
}
