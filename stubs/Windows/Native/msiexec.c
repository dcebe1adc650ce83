/*
 * Stand-in for Windows Installer's msiexec, for the runs the programs start:
 *     msiexec /i <package> [/qn] [REINSTALL=ALL REINSTALLMODE=<mode>] [/l*v <log>] [PROPERTY=value ...]
 *     msiexec /x <package> [/qn] [/l*v <log>]
 * A package stands as a JSON object of its Property table (ProductCode, UpgradeCode, ProductName,
 * ProductVersion), as the Windows Installer stand-in reads it. Installing puts the product in products.json of
 * the state folder (in place of an installed product of the same upgrade code); a product already installed is
 * installed again only with REINSTALL. Uninstalling removes the package's product. The log, when asked for,
 * tells what was done. Linux keeps only 8 bits of an exit code: msiexec's error numbers (1605 unknown product,
 * 1619 package not opened, 1638 already installed, 1639 invalid command line) are written to the log and to
 * stderr, and the exit code of a failure is 1.
 */
#include <time.h>

#include "hoststate.h"

static FILE *log_file;

static int finish(int code, const char *product, const char *message)
{
    if (code != 0)
        fprintf(stderr, "msiexec: error %d: %s\n", code, message);
    if (log_file != NULL) {
        time_t now = time(NULL);
        char stamp[32];
        strftime(stamp, sizeof stamp, "%H:%M:%S", localtime(&now));
        fprintf(log_file, "MSI (s) [%s]: Product: %s -- %s (%d)\n", stamp, product == NULL ? "(unknown)" : product, message, code);
        fprintf(log_file, "=== Logging stopped ===\n");
        fclose(log_file);
    }
    return code == 0 ? 0 : 1;
}

int main(int argc, char **argv)
{
    const char *package = NULL, *log_path = NULL;
    int uninstall = 0, reinstall = 0;
    for (int i = 1; i < argc; i++) {
        if ((strcasecmp(argv[i], "/i") == 0 || strcasecmp(argv[i], "/x") == 0) && i + 1 < argc) {
            uninstall = strcasecmp(argv[i], "/x") == 0;
            package = argv[++i];
        } else if (strncasecmp(argv[i], "/l", 2) == 0 && i + 1 < argc) {
            log_path = argv[++i];
        } else if (strncasecmp(argv[i], "REINSTALL=", 10) == 0) {
            reinstall = 1;
        } else if (argv[i][0] == '/' && strcasecmp(argv[i], "/qn") != 0 && strcasecmp(argv[i], "/quiet") != 0) {
            package = NULL;
            break;
        }
    }
    if (log_path != NULL) {
        log_file = fopen(log_path, "w");
        if (log_file != NULL)
            fprintf(log_file, "=== Verbose logging started: %s ===\n", package == NULL ? "" : package);
    }
    if (package == NULL)
        return finish(1639, NULL, "Invalid command line argument");

    json *properties = json_read(package);
    const char *code = json_text(properties, "ProductCode"), *upgrade = json_text(properties, "UpgradeCode");
    const char *name = json_text(properties, "ProductName"), *version = json_text(properties, "ProductVersion");
    if (properties == NULL || properties->type != J_OBJECT || code == NULL || upgrade == NULL || version == NULL)
        return finish(1619, name, "This installation package could not be opened");

    json *products = json_load("products.json");
    json *installed = json_find(products, "ProductCode", code);
    int result;
    const char *message;
    if (uninstall) {
        if (installed == NULL) {
            result = 1605;
            message = "This action is only valid for products that are currently installed";
        } else {
            json_remove(products, installed);
            result = 0;
            message = "Removal completed successfully";
        }
    } else if (installed != NULL && !reinstall) {
        result = 1638;
        message = "Another version of this product is already installed";
    } else {
        json *same_upgrade;
        while ((same_upgrade = json_find(products, "UpgradeCode", upgrade)) != NULL)
            json_remove(products, same_upgrade);
        const char *slash = strrchr(package, '/');
        json *product = json_new(J_OBJECT, NULL);
        json_set(product, "ProductCode", json_new(J_STRING, code));
        json_set(product, "UpgradeCode", json_new(J_STRING, upgrade));
        json_set(product, "ProductName", json_new(J_STRING, name == NULL ? "" : name));
        json_set(product, "ProductVersion", json_new(J_STRING, version));
        json_set(product, "AdvertisedPackageName", json_new(J_STRING, slash == NULL ? package : slash + 1));
        json_append(products, product);
        result = 0;
        message = reinstall ? "Reconfiguration completed successfully" : "Installation completed successfully";
    }
    if (result == 0 && json_save("products.json", products) != 0) {
        result = 1603;
        message = "Fatal error during installation";
    }
    int exit_code = finish(result, name, message);
    json_free(products);
    json_free(properties);
    return exit_code;
}
